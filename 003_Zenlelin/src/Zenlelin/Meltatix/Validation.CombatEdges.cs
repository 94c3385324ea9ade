/*
 * Runs a chain of server-side combat edge probes. It checks sword contact against two melee-sized
 * bodies, sword reach against a flying target from the ground and in mid-jump, and a led javelin
 * against a moving airborne target. It then drives the utility charge up a ramp, over low stairs
 * and off a ledge. A damage listener counts hits from the owner on whichever body is currently in
 * `observed`, and each probe zeroes `hits`, fires, waits and then reads the count. Spawned masters
 * and temporary cubes are tracked in lists so the `finally` block can destroy what remains,
 * restore the owner's input and motor, and park the enemy again.
 */
namespace Zenlelin.Meltatix;

using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;

internal sealed partial class Validation : MonoBehaviour
{
    IEnumerator CombatEdgeChecks(
        CharacterBody owner,
        CharacterBody enemy,
        Vector3 origin)
    {
        // Holds every master spawned here until it is explicitly destroyed. Each probe removes its
        // master after destroying it, so the `finally` loop only handles masters left over when
        // the coroutine is stopped or throws.
        List<CharacterMaster> masters = new();
        List<GameObject> geometry = new();
        // Captured by the damage lambda, so the body it counts changes as soon as this is
        // reassigned. It is set to null after the javelin probe, so the charge probes count
        // nothing.
        CharacterBody observed = null;
        int hits = 0;
        // The jump probe disables the motor, so its original state is saved for the `finally`
        // block to restore.
        bool motorEnabled = owner.characterMotor.enabled;
        // Counts only direct, positive hits from the owner on the observed body. A
        // damage-over-time tick has a dotIndex other than None, so a lingering burn after a swing
        // cannot push a count from 1 to 2.
        Action<DamageReport> observe = report =>
        {
            if (report.attackerBody == owner
                && report.victimBody == observed
                && report.damageDealt > 0f
                && report.damageInfo.dotIndex == DotController.DotIndex.None)
            {
                hits++;
            }
        };
        // Subscribed before the try so the unsubscribe in `finally` always pairs with it.
        GlobalEventManager.onServerDamageDealt += observe;
        try
        {
            // Moves the existing enemy 60 units to the side, clear of every probe placed ahead of
            // origin. The `finally` block brings it back.
            TeleportHelper.TeleportBody(
                enemy,
                origin + Vector3.right * 60f);
            // Compare both native small/large melee bodies. Alternate
            // fixture spacing keeps the next target clear of the sword after
            // a contact.
            foreach (string specimen in new[] { "BeetleBody", "GolemBody" })
            {
                GameObject prefab = BodyCatalog.FindBodyPrefab(specimen);
                Check(prefab, $"Native melee-size fixture exists: {specimen}");
                // If a prefab is missing, the failed Check is recorded and the loop moves on to
                // the next specimen.
                if (!prefab) continue;
                CharacterMaster master = Spawn(
                    prefab,
                    origin + Vector3.forward * 1.5f,
                    TeamIndex.Monster);
                masters.Add(master);
                // Retargets hit counting to the new body before any swing.
                observed = master.GetBody();
                Animator targetAnimator = observed.modelLocator.modelTransform
                    .GetComponent<Animator>();
                if (targetAnimator)
                    targetAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Let RoR2's native spawn state settle before placing the target.
                yield return new WaitForSeconds(0.2f);
                // Waits up to 8 real seconds for every state machine to leave the spawn state.
                // Real time is used, so the deadline is unaffected by timeScale.
                float spawnDeadline = Time.realtimeSinceStartup + 8f;
                while (observed.GetComponents<EntityStateMachine>()
                    .Any(m => m.state is EntityStates.GenericCharacterSpawnState)
                    && Time.realtimeSinceStartup < spawnDeadline)
                {
                    yield return null;
                }
                // Re-tests the condition after the loop, so running out the 8-second deadline
                // shows up as a failed check rather than passing silently.
                Check(
                    !observed.GetComponents<EntityStateMachine>()
                        .Any(m => m.state is EntityStates.GenericCharacterSpawnState),
                    $"Native spawn animation completes before {specimen} contact probe");
                yield return new WaitForSeconds(0.2f);
                // Example spacing: the Beetle is probed at 1.25 and the Golem at 2.1.
                PrepareEdgeTarget(observed);
                // The two compared bodies deliberately have different shapes,
                // so each gets its own probe spacing.
                yield return PlaceAlternativeProbe(
                    owner,
                    observed,
                    origin,
                    specimen == "BeetleBody" ? 1.25f : 2.1f);
                yield return new WaitForSeconds(0.2f);
                // Cleared only after the placement waits, so spawn invincibility does not swallow
                // the swing.
                ClearEdgeInvincibility(observed);
                if (specimen == "GolemBody")
                {
                    // For the Golem, the hurtbox with the lowest collider centre is taken. The
                    // owner is moved to that x while keeping origin's y and z, aimed straight at
                    // the hurtbox, and its facing is flattened to horizontal.
                    HurtBox leg = observed.hurtBoxGroup.hurtBoxes
                        .Where(h => h && h.collider)
                        .OrderBy(h => h.collider.bounds.center.y)
                        .First();
                    TeleportHelper.TeleportBody(
                        owner,
                        new Vector3(
                            leg.collider.bounds.center.x,
                            origin.y,
                            origin.z));
                    yield return new WaitForSeconds(0.15f);
                    owner.inputBank.aimDirection =
                        (leg.collider.bounds.center - owner.aimOrigin).normalized;
                    owner.characterDirection.forward = Vector3
                        .ProjectOnPlane(
                            owner.inputBank.aimDirection,
                            Vector3.up)
                        .normalized;
                }
                // Discards any hits counted during placement.
                hits = 0;
                // Restocking first means a failed ExecuteIfReady reflects the skill refusing to
                // fire rather than an empty cooldown.
                owner.skillLocator.primary.ResetStock();
                Check(
                    owner.skillLocator.primary.ExecuteIfReady(),
                    $"Base sword activates against {specimen}");
                // Waits one sword interval scaled by attack speed, plus slack. For example, an
                // interval of 1.0 at attack speed 2 gives 0.5 + 0.2 = 0.7 s.
                yield return new WaitForSeconds(
                    CombatTuning.SwordInterval.Value
                    / owner.attackSpeed
                    + 0.2f);
                // The first hitbox of the group named Sword is used only for the diagnostic
                // distances below. First throws if no such group exists.
                Transform sword = owner.modelLocator.modelTransform
                    .GetComponents<HitBoxGroup>()
                    .First(g => g.groupName == "Sword")
                    .hitBoxes[0].transform;
                // Builds a per-hurtbox list of bounds and each hurtbox's distance to the blade, so
                // a failed count can be diagnosed from the message.
                string targetFacts = string.Join(
                    "; ",
                    observed.hurtBoxGroup.hurtBoxes
                        .Where(h => h && h.collider)
                        .Select(h => $"{h.name}={h.collider.bounds} nearBlade="
                            + Vector3.Distance(
                                h.collider.ClosestPoint(sword.position),
                                sword.position).ToString("0.00")));
                // Exactly one hit is required: zero is a miss and two is a double hit from a
                // single swing.
                Check(
                    hits == 1,
                    $"Visible sword makes one ordinary hit against {specimen} (hits={hits}, target core={observed.corePosition}, foot={observed.footPosition}, hurtboxes={targetFacts})");
                // Destroyed and removed from the list here, so `finally` does not repeat it.
                master.DestroyBody();
                NetworkServer.Destroy(master.gameObject);
                masters.Remove(master);
            }

            // A Wisp spawned 5 units up serves as the flying target for the next three probes.
            CharacterMaster airborneMaster = Spawn(
                BodyCatalog.FindBodyPrefab("WispBody"),
                origin + Vector3.forward * 1.5f + Vector3.up * 5f,
                TeamIndex.Monster);
            masters.Add(airborneMaster);
            CharacterBody airborne = airborneMaster.GetBody();
            PrepareEdgeTarget(airborne);
            observed = airborne;
            yield return new WaitForSeconds(0.3f);
            ClearEdgeInvincibility(airborne);
            TeleportHelper.TeleportBody(owner, origin);
            yield return new WaitForSeconds(0.1f);
            Aim(owner, airborne);
            hits = 0;
            // This swing's result is not checked, and the stock is not reset first. Only the hit
            // count matters here.
            owner.skillLocator.primary.ExecuteIfReady();
            yield return new WaitForSeconds(
                CombatTuning.SwordInterval.Value / owner.attackSpeed + 0.1f);
            // The grounded swing must produce zero hits on a target 5 units overhead.
            Check(
                hits == 0,
                "A ground sword cannot reach a flying enemy well above the visible blade");

            // Exercise the real CharacterMotor jump rather than approximating
            // the player in midair.
            owner.inputBank.jump.PushState(true);
            yield return new WaitForFixedUpdate();
            owner.inputBank.jump.PushState(false);
            yield return new WaitForSeconds(0.18f);
            // The owner counts as airborne only if the motor is not grounded and the feet are more
            // than 0.2 above origin.
            bool airborneOwner =
                !owner.characterMotor.isGrounded
                && owner.footPosition.y > origin.y + 0.2f;
            // Keep the airborne owner fixed while the target is placed beside it.
            owner.characterMotor.enabled = false;
            // Subtracting the target's foot-to-core offset from the desired core point gives a
            // foot-level destination 1.3 units ahead of the owner's core.
            Vector3 footToCore = airborne.corePosition - airborne.footPosition;
            TeleportHelper.TeleportBody(
                airborne,
                owner.corePosition + Vector3.forward * 1.3f - footToCore);
            // One fixed step plus one frame lets physics and transforms settle after the teleport
            // before aiming.
            yield return new WaitForFixedUpdate();
            yield return null;
            Aim(owner, airborne);
            hits = 0;
            owner.skillLocator.primary.ExecuteIfReady();
            yield return new WaitForSeconds(
                CombatTuning.SwordInterval.Value / owner.attackSpeed + 0.15f);
            // Both conditions are required, so a jump that never left the ground fails even if a
            // hit landed.
            Check(
                airborneOwner && hits == 1,
                $"A jumping sword hits an airborne enemy when their actual contact heights overlap (jump={airborneOwner}, hits={hits})");
            // Re-enables the motor and clears the velocity left over from the jump.
            owner.characterMotor.enabled = true;
            owner.characterMotor.velocity = Vector3.zero;

            TeleportHelper.TeleportBody(owner, origin);
            TeleportHelper.TeleportBody(
                airborne,
                origin + Vector3.forward * 24f + Vector3.up * 5f);
            yield return new WaitForSeconds(0.15f);
            hits = 0;
            owner.skillLocator.special.ResetStock();
            // Sets a known marker first, so the message shows whether any javelin impact was
            // recorded during this probe.
            MeltatixJavelinTeamFilter.ValidationLastImpact = "none during airborne probe";
            // Make the target move while in flight and lead the predicted
            // live aim point.
            Vector3 velocity = Vector3.right * 3.5f;
            // Leads the target by its velocity times the projectile's flight time, which is
            // distance divided by javelin speed. For example, at 24 units and a speed of 80, the
            // flight time is 0.3 s and the lead is 1.05 units to the right.
            Vector3 aimAtFlight () => airborne.corePosition + velocity * (Vector3.Distance(owner.aimOrigin, airborne.corePosition)
                / CombatTuning.JavelinSpeed.Value);
            owner.inputBank.aimDirection =
                (aimAtFlight() - owner.aimOrigin).normalized;
            Check(
                owner.skillLocator.special.ExecuteIfReady(),
                "Javelin activates for a moving airborne target");
            // The target is carried with a constant velocity every fixed step
            // while the projectile's nearest approach is recorded.
            string firstProjectile = "none";
            // nearestProjectile is the closest surface distance to any hurtbox. nearestFlightRay
            // is the perpendicular distance from a hurtbox centre to the projectile's forward
            // line, via the cross product with the unit forward.
            float nearestProjectile = float.PositiveInfinity, nearestFlightRay = float.PositiveInfinity;
            // Uses fixed time, because the loop advances once per physics step.
            float deadline = Time.fixedTime + 1.5f;
            while (Time.fixedTime < deadline)
            {
                // Moves the target by velocity × fixedDeltaTime each step, giving it constant
                // motion without relying on its own movement.
                TeleportHelper.TeleportGameObject(
                    airborne.gameObject,
                    airborne.transform.position + velocity * Time.fixedDeltaTime);
                // Aim is refreshed every step so the lead tracks the target's current position.
                owner.inputBank.aimDirection =
                    (aimAtFlight() - owner.aimOrigin).normalized;
                foreach (ProjectileController projectile
                    in InstanceTracker.GetInstancesList<ProjectileController>())
                {
                    // Only this owner's projectiles whose name starts with the javelin prefix are
                    // measured.
                    if (!projectile || projectile.owner != owner.gameObject
                        || !projectile.name.StartsWith(
                            "ZenlelinMeltatixJavelin"))
                    {
                        continue;
                    }
                    // Captures the first projectile's spawn pose against the aim and target
                    // position for the failure message.
                    if (firstProjectile == "none")
                    {
                        firstProjectile =
                            $"at={projectile.transform.position} " +
                            $"forward={projectile.transform.forward} " +
                            $"aim={owner.inputBank.aimDirection} " +
                            $"target={airborne.corePosition}";
                    }
                    foreach (HurtBox target in airborne.hurtBoxGroup.hurtBoxes)
                    {
                        if (!target || !target.collider) continue;
                        nearestProjectile = Mathf.Min(
                            nearestProjectile,
                            Vector3.Distance(
                                projectile.transform.position,
                                target.collider.ClosestPoint(
                                    projectile.transform.position)));
                        nearestFlightRay = Mathf.Min(
                            nearestFlightRay,
                            Vector3.Cross(
                                target.collider.bounds.center - projectile.transform.position,
                                projectile.transform.forward).magnitude);
                    }
                }
                yield return new WaitForFixedUpdate();
            }
            Check(
                hits == 1,
                $"A led physical javelin hits a moving airborne enemy once (hits={hits}, projectile={firstProjectile}, nearest={nearestProjectile:0.000}, ray={nearestFlightRay:0.000}, impact={MeltatixJavelinTeamFilter.ValidationLastImpact})");
            airborneMaster.DestroyBody();
            NetworkServer.Destroy(airborneMaster.gameObject);
            masters.Remove(airborneMaster);
            observed = null;

            // A 6×0.3×10 slab centred 6 units ahead. A −15° pitch about x raises its +z end by
            // roughly 0.26 per unit of depth.
            GameObject ramp = EdgeCube(
                "MeltatixRampProbe",
                origin + Vector3.forward * 6f + Vector3.up * 1.3f,
                new Vector3(6f, .3f, 10f));
            ramp.transform.rotation = Quaternion.Euler(-15f, 0f, 0f);
            // Native grounding must use the ramp itself.
            geometry.Add(ramp);
            // Pushes the new collider transforms into physics immediately so the charge meets the
            // ramp on its first steps.
            Physics.SyncTransforms();
            yield return ResetEdgeCharge(owner, origin);
            Check(
                owner.skillLocator.utility.ExecuteIfReady(),
                "Shield Rush activates toward a walkable ramp");
            yield return new WaitForFixedUpdate();
            // Read one fixed step after activation so the charge state has been entered. The cast
            // yields null otherwise, which the message guards against.
            ShieldCharge rampState = owner.skillLocator.utility.stateMachine
                .state as ShieldCharge;
            yield return new WaitForSeconds(
                CombatTuning.ChargeDuration.Value + 0.2f);
            Check(
                owner.footPosition.z > origin.z + 6f,
                $"Charge advances over a walkable slope (delta={owner.footPosition - origin}, wall={rampState != null && rampState.StoppedByWall}, contact={ShieldCharge.ValidationLastTerrain})");
            // Destroy takes effect at the end of the frame, and the `yield return null` below lets
            // it complete before the stairs are built.
            Destroy(ramp);
            geometry.Remove(ramp);

            // Consecutive 18 cm risers exercise the character's low step
            // handling.
            yield return null;
            // Riser n is 0.18·n tall and 1 deep, centred at z 1.5+n and standing on origin's
            // height. This gives steps spanning z 2–3, 3–4 and 4–5 with tops at 0.18, 0.36 and
            // 0.54.
            for (int step = 1; step <= 3; step++)
            {
                float height = step * .18f;
                geometry.Add(EdgeCube(
                    "MeltatixStairProbe" + step,
                    origin + Vector3.forward * (1.5f + step)
                        + Vector3.up * (height * .5f),
                    new Vector3(6f, height, 1f)));
            }
            Physics.SyncTransforms();
            yield return ResetEdgeCharge(owner, origin);
            Check(
                owner.skillLocator.utility.ExecuteIfReady(),
                "Shield Rush activates toward low stairs");
            // Peak foot height is sampled every fixed step, because the charge ends past the
            // stairs and the final height alone would not show a climb.
            float maxHeight = owner.footPosition.y;
            float stop = Time.fixedTime + CombatTuning.ChargeDuration.Value + .2f;
            while (Time.fixedTime < stop)
            {
                maxHeight = Mathf.Max(maxHeight, owner.footPosition.y);
                yield return new WaitForFixedUpdate();
            }
            // A peak above 0.2 needs at least the second riser, since the first tops out at 0.18.
            Check(
                owner.footPosition.z > origin.z + 6f
                    && maxHeight > origin.y + .2f,
                $"Charge crosses low stair risers using native step collision (delta={owner.footPosition - origin}, height={maxHeight - origin.y:0.000}, contact={ShieldCharge.ValidationLastTerrain})");
            foreach (GameObject terrain in geometry) Destroy(terrain);
            geometry.Clear();

            // A 2 m edge exercises the generic motor's running-to-falling
            // transition. This is intentionally an edge, not a hover.
            yield return null;
            // A 6×2×4 block whose top sits 2 units above origin, spanning z 0–4. The start point
            // is 0.1 above its top, midway along, so the charge runs off the far edge.
            GameObject ledge = EdgeCube(
                "MeltatixLedgeProbe",
                origin + Vector3.forward * 2f + Vector3.up,
                new Vector3(6f, 2f, 4f));
            geometry.Add(ledge);
            Physics.SyncTransforms();
            Vector3 ledgeStart = origin + Vector3.forward * 2f + Vector3.up * 2.1f;
            yield return ResetEdgeCharge(owner, ledgeStart);
            Check(
                owner.skillLocator.utility.ExecuteIfReady(),
                "Shield Rush activates from a ledge");
            yield return new WaitForSeconds(
                CombatTuning.ChargeDuration.Value + 0.4f);
            // Requires more than 6 units of travel, a drop of over 0.3, and feet no more than 0.3
            // below the floor at origin.
            Check(
                owner.footPosition.z > ledgeStart.z + 6f
                    && owner.footPosition.y < ledgeStart.y - .3f
                    && owner.footPosition.y >= origin.y - .3f,
                $"Charge leaves a ledge under gravity and lands without passing through the floor (delta={owner.footPosition - ledgeStart})");
        }
        finally
        {
            GlobalEventManager.onServerDamageDealt -= observe;
            // Restores input and motor state even if a probe threw partway, including while the
            // jump or motor-disabled section was running.
            owner.inputBank.jump.PushState(false);
            owner.inputBank.moveVector = Vector3.zero;
            owner.characterMotor.enabled = motorEnabled;
            owner.characterMotor.velocity = Vector3.zero;
            // Unity's bool check skips cubes already destroyed by the probes.
            foreach (GameObject terrain in geometry)
                if (terrain) Destroy(terrain);
            foreach (CharacterMaster master in masters)
            {
                if (!master) continue;
                master.DestroyBody();
                NetworkServer.Destroy(master.gameObject);
            }
            TeleportHelper.TeleportBody(owner, origin);
            // The enemy is returned 1.8 units in front of origin and frozen there.
            TeleportHelper.TeleportBody(
                enemy,
                origin + Vector3.forward * 1.8f);
            Freeze(enemy);
        }
    }

    /// <summary>
    /// Gives the target a million base health with zero regeneration, and refills health after
    /// RecalculateStats so the fill uses the new maximum. It also stops any component named
    /// RigidbodyMotor and makes the rigidbody kinematic without gravity, so flying bodies such as
    /// the Wisp stay where placed.
    /// </summary>
    static void PrepareEdgeTarget(CharacterBody body)
    {
        // A dummy target must survive every admitted contact: give it ample
        // health and no regeneration, then fill its health before sampling.
        body.baseMaxHealth = 1_000_000f;
        body.baseRegen = body.levelRegen = 0f;
        body.RecalculateStats();
        body.healthComponent.Networkhealth = body.maxHealth;
        // Keep the animator running so hurtboxes follow the pose.
        Animator animator = body.modelLocator.modelTransform
            .GetComponent<Animator>();
        if (animator)
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        Freeze(body);
        foreach (MonoBehaviour behaviour in body.GetComponents<MonoBehaviour>())
        {
            if (behaviour.GetType().Name == "RigidbodyMotor")
                behaviour.enabled = false;
        }
        Rigidbody rigidbody = body.GetComponent<Rigidbody>();
        if (rigidbody)
        {
            rigidbody.useGravity = false;
            rigidbody.isKinematic = true;
        }
    }

    /// <summary>Native spawn can leave a temporary HiddenInvincibility buff.
    /// Remove it without applying new invincibility.</summary>
    static void ClearEdgeInvincibility(CharacterBody body)
    {
        // Clear both the timed and the plain stacks of the vanilla buff.
        body.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
        // Loops until no stack remains, since RemoveBuff takes one stack per call.
        while (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            body.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
    }

    /// <summary>
    /// A primitive cube is one unit per side with its own collider, so the scale sets its size
    /// directly. Placing it on the world layer puts it where the motors' ground queries look.
    /// </summary>
    static GameObject EdgeCube(string name, Vector3 position, Vector3 scale)
    {
        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube.name = name;
        // Character motors and ground checks query LayerIndex.world.
        cube.layer = LayerIndex.world.intVal;
        cube.transform.position = position;
        cube.transform.localScale = scale;
        return cube;
    }

    /// <summary>
    /// Clears movement, faces +z, teleports and zeroes velocity, waits 0.15 s to settle, and only
    /// then restocks the utility. Callers yield on this coroutine, so the charge they fire next
    /// always starts from rest heading forward.
    /// </summary>
    static IEnumerator ResetEdgeCharge(
        CharacterBody owner,
        Vector3 position)
    {
        owner.inputBank.moveVector = Vector3.zero;
        owner.inputBank.aimDirection = Vector3.forward;
        TeleportHelper.TeleportBody(owner, position);
        owner.characterMotor.velocity = Vector3.zero;
        yield return new WaitForSeconds(.15f);
        owner.skillLocator.utility.ResetStock();
    }
}
