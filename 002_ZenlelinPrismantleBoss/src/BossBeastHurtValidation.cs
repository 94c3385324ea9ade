/*
 * This coroutine fires one real BulletAttack from the live player fixture at the boss's main hurt
 * capsule on the server, then checks where it hit and how much damage it did. A raycast along the
 * same path first confirms that the first collider hit is a hurt box in the boss's ten-box group
 * owned by the beast rig. Hidden invincibility is then cleared, and the bullet is fired with a
 * callback that counts hits. The combined health, shield and barrier loss is compared with
 * armor-adjusted damage of 15. Buff count and health values are restored in finally, and the only
 * yield is yield break, so everything runs in one step.
 */
namespace Zenlelin.PrismantleBoss
{
    using System;
    using System.Collections;
    using System.Linq;
    using R2API;
    using RoR2;
    using UnityEngine;
    using UnityEngine.Networking;

    internal static class BossBeastHurtValidation
    {
        internal static IEnumerator Run(Action<bool, string> check, CharacterBody boss, CharacterBody player)
        {
            // A failed precondition reports one failing check and ends the coroutine before any
            // state is changed.
            if (!NetworkServer.active || !boss || !player || !boss.healthComponent || !boss.healthComponent.alive || !player.healthComponent || !player.healthComponent.alive || !player.teamComponent || player.teamComponent.teamIndex != TeamIndex.Player) { check(false, "BEAST BULLET requires live native server boss and existing live Player fixture"); yield break; }
            PrismantleModel model = boss.GetComponent<PrismantleModel>();
            PrismantleBeastAssets beast = model && model.Ready && model.Shell ? model.Shell.GetComponent<PrismantleBeastAssets>() : null;
            HurtBox intendedBox = boss.mainHurtBox; Collider mainCollider = intendedBox ? intendedBox.GetComponent<Collider>() : null;
            // The main hurt box must belong to the boss's health, sit under the beast hierarchy
            // and have an enabled, active collider.
            if (!beast || !intendedBox || intendedBox.healthComponent != boss.healthComponent || !intendedBox.transform.IsChildOf(beast.transform) || !mainCollider || !mainCollider.enabled || !mainCollider.gameObject.activeInHierarchy) { check(false, "BEAST BULLET actual active authored main hurt capsule required"); yield break; }
            // These values and the buff count are snapshotted so finally can undo the damage and
            // the buff change.
            HealthComponent health = boss.healthComponent; float health0 = health.health, shield0 = health.shield, barrier0 = health.barrier;
            BuffDef buff = RoR2Content.Buffs.HiddenInvincibility; int buffCount = boss.GetBuffCount(buff);
            try
            {
                // Syncing transforms makes colliders reflect the latest pose before the raycast.
                Physics.SyncTransforms();
                // The origin is 8 units along the boss's forward from the collider's center,
                // aiming back at it. The 8.5 range leaves a 0.5 margin.
                Vector3 target = mainCollider.bounds.center, origin = target + boss.transform.forward * 8f, direction = (target - origin).normalized;
                int mask = RoR2.LayerIndex.world.mask | RoR2.LayerIndex.entityPrecise.mask;
                bool intendedHit = Physics.Raycast(origin, direction, out RaycastHit intendedTorso, 8.5f, mask, QueryTriggerInteraction.Ignore);
                HurtBox firstHurt = intendedHit && intendedTorso.collider ? intendedTorso.collider.GetComponent<HurtBox>() : null;
                HurtBoxGroup intendedGroup = intendedBox.hurtBoxGroup; HurtBox[] ownedVolumes = beast.GetComponentsInChildren<HurtBox>(true);
                // All ten group boxes must be owned by the rig and share the boss's health, and
                // the first hurt box hit must be one of them.
                bool forwardExpectation = intendedHit && firstHurt && intendedGroup && intendedGroup.hurtBoxes != null && intendedGroup.hurtBoxes.Length == 10 && ownedVolumes.Length == 10 && intendedGroup.hurtBoxes.All(h => h && ownedVolumes.Contains(h) && h.healthComponent == health) && intendedGroup.hurtBoxes.Contains(firstHurt) && firstHurt.hurtBoxGroup == intendedGroup && firstHurt.healthComponent == health;
                check(forwardExpectation, "BEAST BULLET torso-directed native ray first hit is exact authored10-group capsule; intended=" + intendedBox.name + " actual=" + (firstHurt ? firstHurt.name : "none") + " firstBone=" + (firstHurt && firstHurt.transform.parent ? firstHurt.transform.parent.name : "none") + " collider=" + (intendedTorso.collider ? intendedTorso.collider.name : "none") + " origin=" + origin + " target=" + target);
                if (!forwardExpectation) yield break;
                // The invincibility buff is removed so the bullet's damage lands. The original
                // count comes back in finally.
                boss.SetBuffCount(buff.buffIndex, 0);
                // For armor 20 the expected damage is 15 × 100 / 120 = 12.5.
                float armor = boss.armor, armorAdjusted = 15f * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
                float before = health.health + health.shield + health.barrier;
                int callbacks = 0, ownedHits = 0, firstHits = 0; string actual = "none";
                // Track counts every callback, hits on the boss's health and hits on the raycast's
                // first hurt box. It then defers to the default callback so the damage is actually
                // applied.
                bool Track(BulletAttack attack, ref BulletAttack.BulletHit hit)
                {
                    ++callbacks;
                    HurtBox hurt = hit.hitHurtBox ? hit.hitHurtBox : hit.hurtBox;
                    if (hurt && hurt.healthComponent == health) { ++ownedHits; if (hurt == firstHurt) ++firstHits; actual = hurt.name; }
                    return BulletAttack.DefaultHitCallback(attack, ref hit);
                }
                // One bullet with no spread, radius, force or proc uses the same mask and trigger
                // handling as the raycast, so it follows the same path.
                var bullet = new BulletAttack { owner = player.gameObject, weapon = player.gameObject, origin = origin, aimVector = direction, maxDistance = 8.5f, damage = 15f, isCrit = false, force = 0f, procCoefficient = 0f, bulletCount = 1u, minSpread = 0f, maxSpread = 0f, radius = 0f, falloffModel = BulletAttack.FalloffModel.None, hitMask = mask, stopperMask = mask, queryTriggerInteraction = QueryTriggerInteraction.Ignore, smartCollision = false, hitCallback = Track };
                bullet.Fire();
                float loss = before - (health.health + health.shield + health.barrier);
                check(callbacks == 1 && ownedHits == 1 && firstHits == 1, "BEAST BULLET native callback matches exact first authored capsule once; callbacks=" + callbacks + " owned=" + ownedHits + " matchedFirst=" + firstHits + " intendedMain=" + intendedBox.name + " firstExpected=" + firstHurt.name + " actual=" + actual);
                // The loss must be positive, at most 15.01 and within 0.05 of the armor-adjusted
                // value.
                check(loss > 0f && loss <= 15.01f && Mathf.Abs(loss - armorAdjusted) <= 0.05f, "BEAST BULLET native health/shield/barrier loss matches armor-adjusted15 damage; actual=" + loss + " expected=" + armorAdjusted + " armor=" + armor + " no direct DamageInfo injection");
            }
            finally { if (boss) { boss.SetBuffCount(buff.buffIndex, buffCount); if (health) { health.Networkhealth = health0; health.Networkshield = shield0; health.Networkbarrier = barrier0; } } }
            // This yield break is the only yield, which makes the method an iterator that finishes
            // in a single step.
            yield break;
        }
    }
}
