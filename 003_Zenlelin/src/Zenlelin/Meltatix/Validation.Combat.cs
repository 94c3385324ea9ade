/*
 * Runs a scripted combat validation of Meltatix against one enemy body, passing each pass/fail
 * condition with a diagnostic message to Check. CombatChecks is a coroutine covering the held
 * sword at 1x and 2x attack speed, a buffered tap, the shield guard (frontal, rear, unblockable
 * and excluded damage, cone edge), the riposte, three shield-charge scenes and two javelin throws.
 * A closure on the server damage event counts owner-to-enemy hits into lists chosen by a shared
 * phase string, and the finally block restores saved owner stats and removes spawned props.
 * UseAlternative swaps which skill variant a slot uses, and PlaceAlternativeProbe stages both
 * bodies and waits for state machines to settle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace Zenlelin.Meltatix
{
    internal sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// Switches a slot to the family variant whose activation state type equals state. selected
        /// holds the override this component last applied per slot, so repeated calls replace it
        /// rather than stacking contextual overrides.
        /// </summary>
        private void UseAlternative(GenericSkill slot, Type state,
            Dictionary<GenericSkill, SkillDef> selected)
        {
            // First throws InvalidOperationException when no variant in the family uses the
            // requested state type.
            SkillDef alternative = slot.skillFamily.variants
                .Select(variant => variant.skillDef)
                .First(def => def.activationState.stateType == state);
            // The previous override must be unset before the new one is set; otherwise the earlier
            // override from this component would remain on the slot alongside the new one.
            if (selected.TryGetValue(slot, out SkillDef previous))
                slot.UnsetSkillOverride(this, previous,
                    GenericSkill.SkillOverridePriority.Contextual);
            slot.SetSkillOverride(this, alternative,
                GenericSkill.SkillOverridePriority.Contextual);
            selected[slot] = alternative;
            // Stock is refilled so the new skill can be executed at once regardless of the old
            // skill's charges.
            slot.ResetStock();
        }

        /// <summary>
        /// Stages a probe: clears movement and releases both skill buttons, places owner at origin
        /// and enemy distance metres along world +Z, freezes the enemy, waits 0.1s, then polls
        /// every fixed step until no EntityStateMachine on the owner has a pending state or 0.5s of
        /// real time pass, and finally aims.
        /// </summary>
        private static IEnumerator PlaceAlternativeProbe(CharacterBody owner,
            CharacterBody enemy, Vector3 origin, float distance)
        {
            owner.inputBank.moveVector = Vector3.zero;
            owner.inputBank.skill1.PushState(false);
            owner.inputBank.skill2.PushState(false);
            TeleportHelper.TeleportBody(owner, origin);
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * distance);
            Freeze(enemy);
            yield return new WaitForSeconds(0.1f);

            // Real time is used so the 0.5s cap does not stretch or shrink with Time.timeScale.
            float deadline = Time.realtimeSinceStartup + 0.5f;
            while (owner.GetComponents<EntityStateMachine>().Any(
                       machine => machine.HasPendingState()) &&
                   Time.realtimeSinceStartup < deadline)
                yield return new WaitForFixedUpdate();
            Aim(owner, enemy);
        }

        /// <summary>
        /// Coroutine holding the whole combat run; without a ShieldController it reports that one
        /// failure and stops before touching any state.
        /// </summary>
        private IEnumerator CombatChecks(CharacterBody owner, CharacterBody enemy,
            Vector3 origin)
        {
            ShieldController shield = owner.GetComponent<ShieldController>();
            Check(shield, "Combat controller present on Meltatix");
            if (!shield) yield break;

            // Values captured here are put back in the finally block, so the owner leaves the run
            // with its starting attack speed, health, invincibility stacks and BleedOnHit count.
            float originalAttackSpeed = owner.baseAttackSpeed;
            float originalHealth = owner.healthComponent.health;
            int originalInvincibility = owner.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility);
            int originalBleed = owner.inventory.GetItemCount(RoR2Content.Items.BleedOnHit);
            // False when the enemy has no motor; then the finally block has nothing to restore.
            bool enemyMotorEnabled = enemy.characterMotor && enemy.characterMotor.enabled;
            GameObject wall = null;
            GameObject lowHurtboxProbe = null;
            CharacterMaster allyMaster = null;
            // Empty phase makes the observer ignore every hit; setting "sword", "charge" or
            // "javelin" chooses which counter a hit feeds.
            string phase = "";
            var hitTimes = new List<float>();
            var hitCoefficients = new List<float>();
            int chargeHits = 0, javelinHits = 0;
            // Counts only positive direct damage from owner to enemy; damage with a DoT index
            // (such as Bleed ticks after the javelin) is dropped so it cannot inflate hit counts.
            Action<DamageReport> observe = report =>
            {
                if (report.attackerBody != owner || report.victimBody != enemy ||
                    report.damageDealt <= 0 || report.damageInfo.dotIndex != DotController.DotIndex.None)
                    return;
                if (phase == "sword")
                {
                    hitTimes.Add(Time.fixedTime);
                    hitCoefficients.Add(report.damageInfo.procCoefficient);
                }
                else if (phase == "charge")
                {
                    ++chargeHits;
                    hitCoefficients.Add(report.damageInfo.procCoefficient);
                }
                else if (phase == "javelin")
                {
                    ++javelinHits;
                    hitCoefficients.Add(report.damageInfo.procCoefficient);
                }
            };
            // The handler is removed in finally, so it is gone once the iterator finishes or an
            // exception leaves it.
            GlobalEventManager.onServerDamageDealt += observe;
            try
            {
                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 1.8f);
                Freeze(enemy);
                // Gives the teleports 0.3s to settle before the enemy is re-placed from the
                // owner's actual foot position.
                yield return new WaitForSeconds(0.3f);
                // Measure cadence against a target whose transform and physics have
                // really finished the teleport.
                TeleportHelper.TeleportBody(enemy, owner.footPosition + Vector3.forward * 1.8f);
                // One physics step plus one frame lets transforms and colliders reflect the second
                // teleport before positions are read.
                yield return new WaitForFixedUpdate();
                yield return null;
                Check(Mathf.Abs(owner.footPosition.y - enemy.footPosition.y) < 0.25f,
                    "Melee probe shares ground height (owner foot=" +
                    owner.footPosition + ", enemy foot=" + enemy.footPosition + ")");

                // The same held primary is measured at native and doubled attack speed.
                foreach (float attackSpeed in new[] { 1f, 2f })
                {
                    // Changing base attack speed only affects owner.attackSpeed after
                    // RecalculateStats, and expected reads the recalculated value.
                    owner.baseAttackSpeed = attackSpeed;
                    owner.RecalculateStats();
                    Aim(owner, enemy);
                    phase = "sword";
                    hitTimes.Clear();
                    hitCoefficients.Clear();
                    int initialAttacks = shield.SwordAttackCount;
                    float nearestBladeCenter = float.PositiveInfinity;
                    Vector3 nearestBladePosition = Vector3.zero;
                    // Uses the first hitbox of the "Sword" group on the model; First throws if the
                    // model has no such group.
                    Transform swordBox = owner.modelLocator.modelTransform
                        .GetComponents<HitBoxGroup>()
                        .First(g => g.groupName == "Sword").hitBoxes[0].transform;
                    // Expected gap between swings; e.g. with an interval of 0.6s it is 0.6s at 1x
                    // and 0.3s at 2x.
                    float expected = CombatTuning.SwordInterval.Value / owner.attackSpeed;
                    // 4.5 intervals leave room for at least four swings, the minimum the swing
                    // check needs (2.7s at 1x, 1.35s at 2x for a 0.6s interval).
                    float end = Time.fixedTime + expected * 4.5f;
                    while (Time.fixedTime < end)
                    {
                        // The button is pushed every fixed step to imitate a held key.
                        owner.inputBank.skill1.PushState(true);
                        // Blade distance is sampled only between 18% and 65% of swing progress;
                        // the nearest value is used only in the failure message.
                        if (owner.skillLocator.primary.stateMachine.state is SwordSwing swing &&
                            swing.Progress >= 0.18f && swing.Progress <= 0.65f)
                        {
                            float blade = Vector3.Distance(
                                swordBox.position, enemy.corePosition);
                            if (blade < nearestBladeCenter)
                            {
                                nearestBladeCenter = blade;
                                nearestBladePosition = swordBox.position;
                            }
                        }
                        yield return new WaitForFixedUpdate();
                    }
                    owner.inputBank.skill1.PushState(false);
                    // Waits one more interval plus 0.12s so the last started swing can land its
                    // hit before counting.
                    yield return new WaitForSeconds(expected + 0.12f);
                    int swings = shield.SwordAttackCount - initialAttacks;
                    // Pairwise gaps: element i of the skipped sequence is hitTimes[i+1], so hits
                    // at 1.0, 1.6, 2.2, 2.8 give gaps 0.6, 0.6, 0.6.
                    float[] intervals = hitTimes.Skip(1)
                        .Select((time, index) => time - hitTimes[index]).ToArray();
                    // hits equal to swings means every swing damaged exactly once, none missed or
                    // hit twice.
                    Check(swings >= 4 && hitTimes.Count == swings,
                        "Held sword completes one damaging swing at a time at " +
                        attackSpeed + "x (swings=" + swings +
                        ", hits=" + hitTimes.Count + ", closest blade center=" +
                        nearestBladeCenter.ToString("0.000") + "m at " + nearestBladePosition +
                        ", enemy core=" + enemy.corePosition +
                        ", blade size=" + swordBox.lossyScale + ")");
                    // Three or more gaps requires at least four hits, and each gap must be within
                    // 0.075s of expected.
                    Check(intervals.Length >= 3 && intervals.All(interval =>
                            Mathf.Abs(interval - expected) < 0.075f),
                        "Sword attack-speed cadence " + attackSpeed + "x: " +
                        string.Join(", ", intervals.Select(v => v.ToString("0.000"))) + "s");
                    Check(hitCoefficients.Count > 0 &&
                          hitCoefficients.All(value => Mathf.Abs(value - 1f) < 0.001f),
                        "Sword hits carry native proc coefficient 1");
                    // After release, waiting a full interval plus 0.10s must add no swing to the
                    // count.
                    int released = shield.SwordAttackCount;
                    yield return new WaitForSeconds(expected + 0.10f);
                    Check(shield.SwordAttackCount == released,
                        "Releasing primary stops repeat sword swings");
                }
                owner.baseAttackSpeed = originalAttackSpeed;
                owner.RecalculateStats();
                phase = "";

                // Buffer test at base attack speed: one swing is started directly, then a one-step
                // tap lands at 84% of its duration; e.g. a 0.6s swing gets the tap at 0.504s and a
                // wait of 1.1s after release.
                int attacksBeforeBuffer = shield.SwordAttackCount;
                float bufferedDuration = CombatTuning.SwordInterval.Value / owner.attackSpeed;
                owner.skillLocator.primary.ExecuteIfReady();
                yield return new WaitForSeconds(bufferedDuration * 0.84f);
                owner.inputBank.skill1.PushState(true);
                yield return new WaitForFixedUpdate();
                owner.inputBank.skill1.PushState(false);
                yield return new WaitForSeconds(bufferedDuration * 1.5f + 0.2f);
                // Plus two means the original swing and exactly one buffered swing, with no extra
                // repeat from the brief press.
                Check(shield.SwordAttackCount == attacksBeforeBuffer + 2,
                    "A released primary tap near recovery buffers exactly one additional complete sword swing");

                // Continue the normal shield test at baseline attack speed. Remove any
                // transient invincibility from the sword state before placing the target.
                while (owner.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                    owner.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                // Places the enemy 4m straight ahead, and the next lines face +Z so the shot comes
                // from inside the frontal cone.
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 4f);
                yield return new WaitForFixedUpdate();
                yield return null;
                owner.inputBank.aimDirection = Vector3.forward;
                owner.characterDirection.forward = Vector3.forward;
                // Saved so the raised-shield penalty and its later removal can both be compared to
                // the unguarded value.
                float originalPenalty = owner.characterMotor.walkSpeedPenaltyCoefficient;
                // The button is held so the stance stays up; ResetStock makes the secondary usable
                // regardless of earlier cooldowns.
                owner.inputBank.skill2.PushState(true);
                owner.skillLocator.secondary.ResetStock();
                Check(owner.skillLocator.secondary.ExecuteIfReady(), "Shield stance activates");
                yield return new WaitForFixedUpdate();
                float health = owner.healthComponent.health;
                int blocked = shield.BlockedHitCount;
                // Uses damage type 0 so no bypass flag is set.
                DamageInfo frontal = ShieldProbe(enemy, owner, 0);
                owner.healthComponent.TakeDamage(frontal);
                // A block must set rejected, leave health unchanged and raise BlockedHitCount by
                // exactly one.
                Check(frontal.rejected && owner.healthComponent.health == health &&
                      shield.BlockedHitCount == blocked + 1,
                    "Frontal held shield rejects damage through native TakeDamage");
                // This first blocked hit right after raising the shield is expected to count as a
                // perfect guard and arm the riposte.
                Check(shield.RiposteReady && shield.PerfectGuardCount > 0,
                    "Opening perfect guard grants the replicated riposte buff");
                Check(owner.characterMotor.walkSpeedPenaltyCoefficient < originalPenalty,
                    "Raised shield applies its removable movement penalty");

                // The source is still within range but now behind Meltatix.
                TeleportHelper.TeleportBody(enemy, origin - Vector3.forward * 4f);
                yield return new WaitForFixedUpdate();
                yield return null;
                // health still holds the pre-frontal value, which the rejected frontal hit did not
                // change, so any drop here comes from the rear hit.
                DamageInfo rear = ShieldProbe(enemy, owner, 0);
                owner.healthComponent.TakeDamage(rear);
                bool bypassed = !rear.rejected && owner.healthComponent.health < health;
                Check(bypassed, "Attacks behind Meltatix bypass the shield (facing=" +
                    owner.inputBank.aimDirection + ", incoming=" +
                    (enemy.corePosition - owner.corePosition).normalized + ", rejected=" +
                    rear.rejected + ", health=" + owner.healthComponent.health + "/" + health + ")");
                // The bypass must have been recorded within the last 0.1s, tying the reason to
                // this hit and not an older one.
                Check(shield.LastBypassReason == ShieldBypassReason.Rear &&
                      Time.fixedTime - shield.LastBypassAt < 0.1f,
                    "An actual rear hit produces the correct exposed-shield HUD reason");

                // Explicit bypass and the classic damage exclusions.
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 4f);
                yield return new WaitForFixedUpdate();
                yield return null;
                // Re-read because the rear hit lowered health.
                health = owner.healthComponent.health;
                // Fired from the front so only the BypassBlock flag can explain the damage getting
                // through.
                DamageInfo unblockable = ShieldProbe(enemy, owner, DamageType.BypassBlock);
                owner.healthComponent.TakeDamage(unblockable);
                Check(!unblockable.rejected && owner.healthComponent.health < health,
                    "Explicit BypassBlock damage passes through guard");
                Check(shield.LastBypassReason == ShieldBypassReason.Unblockable,
                    "Unblockable damage produces its distinct shield-bypass reason");
                // TryBlock is called directly instead of TakeDamage, so these probes test the
                // guard decision without hurting the owner.
                foreach (DamageType excluded in new[]
                {
                    DamageType.VoidDeath, DamageType.SuperBleedOnCrit,
                    DamageType.FallDamage, DamageType.DoT
                })
                    Check(!shield.TryBlock(ShieldProbe(enemy, owner, excluded)),
                        "Guard excludes " + excluded + " damage");
                // Damage type stays 0 here, isolating the DoT index as the only reason to refuse
                // the block.
                DamageInfo dot = ShieldProbe(enemy, owner, 0);
                dot.dotIndex = DotController.DotIndex.Bleed;
                Check(!shield.TryBlock(dot), "DOT index alone prevents shield rejection");
                // 59 degrees off the facing is inside and 61 degrees outside, placing the cone
                // half-angle between them, i.e. about 60 degrees each side.
                Check(ShieldController.WithinGuardCone(Vector3.forward,
                          Quaternion.Euler(0, 59f, 0) * Vector3.forward) &&
                      !ShieldController.WithinGuardCone(Vector3.forward,
                          Quaternion.Euler(0, 61f, 0) * Vector3.forward),
                    "Guard boundary is a 120-degree frontal cone");
                // Releasing the button should end the guard within 0.12s and return the penalty to
                // its saved value within 0.001.
                owner.inputBank.skill2.PushState(false);
                yield return new WaitForSeconds(0.12f);
                Check(!shield.Guarding && Mathf.Abs(owner.characterMotor.walkSpeedPenaltyCoefficient -
                      originalPenalty) < 0.001f,
                    "Shield release clears guard and restores movement without lingering penalties");

                // Any surplus or missing HiddenInvincibility stacks are reconciled to the saved
                // count in finally.
                owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                TeleportHelper.TeleportBody(enemy, owner.footPosition + Vector3.forward * 1.8f);
                yield return new WaitForFixedUpdate();
                yield return null;
                Aim(owner, enemy);
                // The riposte armed by the perfect guard should make this first swing empowered
                // and clear RiposteReady at once.
                owner.skillLocator.primary.ExecuteIfReady();
                yield return new WaitForFixedUpdate();
                Check(owner.skillLocator.primary.stateMachine.state is SwordSwing &&
                      ((SwordSwing)owner.skillLocator.primary.stateMachine.state).Empowered &&
                      !shield.RiposteReady,
                    "Next sword consumes exactly one prepared riposte");
                // Waits out the swing plus 0.15s so the next ExecuteIfReady starts a new swing.
                yield return new WaitForSeconds(CombatTuning.SwordInterval.Value /
                    owner.attackSpeed + 0.15f);
                owner.skillLocator.primary.ExecuteIfReady();
                yield return new WaitForFixedUpdate();
                Check(owner.skillLocator.primary.stateMachine.state is SwordSwing &&
                      !((SwordSwing)owner.skillLocator.primary.stateMachine.state).Empowered,
                    "A second sword is not empowered by the same perfect guard");
                yield return new WaitForSeconds(CombatTuning.SwordInterval.Value /
                    owner.attackSpeed + 0.15f);

                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 4f);
                // The motor is enabled with zero velocity so the charge's push can move the enemy;
                // its original enabled state is put back in finally.
                if (enemy.characterMotor)
                {
                    enemy.characterMotor.enabled = true;
                    enemy.characterMotor.velocity = Vector3.zero;
                }
                yield return new WaitForFixedUpdate();
                yield return null;
                Aim(owner, enemy);

                chargeHits = 0;
                hitCoefficients.Clear();
                phase = "charge";
                // Baseline Z for the push check, which requires more than 0.4m of forward travel.
                float enemyStartZ = enemy.corePosition.z;
                owner.skillLocator.utility.ResetStock();
                Check(owner.skillLocator.utility.ExecuteIfReady(), "Shield charge activates");
                // Charge duration plus 0.4s lets the dash and any repeated contact finish before
                // counting hits.
                yield return new WaitForSeconds(CombatTuning.ChargeDuration.Value + 0.4f);
                Check(chargeHits == 1, "Charge damages its target once despite repeated contact (hits=" +
                    chargeHits + ")");
                Check(enemy.corePosition.z > enemyStartZ + 0.4f, "Charge pushes a susceptible enemy forward");
                // Exact equality with 1f; a single hit is also required.
                Check(hitCoefficients.Count == 1 && hitCoefficients[0] == 1f,
                    "Charge uses full native on-hit proc coefficient");

                // The charge must hit a low limb hurtbox while the enemy's body
                // core is high above it.
                Freeze(enemy);
                phase = "";
                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 4f + Vector3.up * 12f);
                lowHurtboxProbe = new GameObject("MeltatixChargeLowLimbProbe");
                // The object stays inactive until its layer, trigger collider and HurtBox link are
                // set, then is enabled in one step.
                lowHurtboxProbe.SetActive(false);
                lowHurtboxProbe.layer = LayerIndex.entityPrecise.intVal;
                lowHurtboxProbe.transform.position = origin + Vector3.forward * 4f + Vector3.up;
                BoxCollider lowLimb = lowHurtboxProbe.AddComponent<BoxCollider>();
                lowLimb.size = new Vector3(1.2f, 3f, 1.2f);
                lowLimb.isTrigger = true;
                lowHurtboxProbe.AddComponent<HurtBox>().healthComponent = enemy.healthComponent;
                lowHurtboxProbe.SetActive(true);
                // Pushes the new transforms into the physics scene so overlap queries during the
                // charge see the probe.
                Physics.SyncTransforms();
                owner.inputBank.aimDirection = Vector3.forward;
                owner.characterDirection.forward = Vector3.forward;
                chargeHits = 0;
                phase = "charge";
                owner.skillLocator.utility.ResetStock();
                owner.skillLocator.utility.ExecuteIfReady();
                yield return new WaitForSeconds(CombatTuning.ChargeDuration.Value + 0.2f);
                // The enemy core still being over 10m up shows the single hit came through the low
                // probe.
                Check(chargeHits == 1 && enemy.corePosition.y > origin.y + 10f,
                    "Charge hits a low limb hurtbox even when the enemy body core is high above it");
                UnityEngine.Object.Destroy(lowHurtboxProbe);
                // Nulled after destruction so the finally block does not destroy it again.
                lowHurtboxProbe = null;

                // A thin solid wall stops the charge; neither an ally in front of it
                // nor the enemy behind it is damaged.
                TeleportHelper.TeleportBody(owner, origin);
                // Enemy at 8m sits behind the wall placed at 4m.
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 8f);
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.layer = LayerIndex.world.intVal;
                wall.transform.position = origin + Vector3.forward * 4f + Vector3.up * 2f;
                // Centered at 4m with thickness 0.4m, so its front face is at 3.8m, the figure
                // quoted in the message.
                wall.transform.localScale = new Vector3(14f, 8f, 0.4f);
                // A player-team Merc at 2m stands between owner and wall, so a charge that hit
                // allies would damage it.
                allyMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"),
                    origin + Vector3.forward * 2f, TeamIndex.Player);
                CharacterBody ally = allyMaster.GetBody();
                Freeze(ally);
                yield return new WaitForSeconds(0.2f);
                Physics.SyncTransforms();
                // Timed and permanent invincibility are both removed so any damage to the ally
                // would show as lost health.
                ally.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
                while (ally.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                    ally.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                float allyHealth = ally.healthComponent.health;
                Aim(owner, enemy);
                chargeHits = 0;
                phase = "charge";
                owner.skillLocator.utility.ResetStock();
                owner.skillLocator.utility.ExecuteIfReady();
                yield return new WaitForFixedUpdate();
                // The state is read one step after activation so the ShieldCharge instance can be
                // inspected after it ends.
                ShieldCharge charge = owner.skillLocator.utility.stateMachine.state as ShieldCharge;
                yield return new WaitForSeconds(CombatTuning.ChargeDuration.Value + 0.25f);
                // Owner Z below origin plus 4m means the charge stopped before the wall's center
                // and did not pass through.
                Check(charge != null && charge.StoppedByWall && owner.corePosition.z < origin.z + 4f,
                    "Charge stops at a thin solid wall without tunneling (state=" + (charge != null) +
                    ", stop flag=" + (charge != null && charge.StoppedByWall) +
                    ", owner Z=" + (owner.corePosition.z - origin.z).ToString("0.000") +
                    "m, wall front=3.8m)");
                Check(chargeHits == 0 && ally.healthComponent.health == allyHealth,
                    "Charge does not damage an ally or an enemy behind terrain");
                UnityEngine.Object.Destroy(wall);
                wall = null;
                yield return new WaitForSeconds(0.2f);

                TeleportHelper.TeleportBody(owner, origin);
                // Enemy at 25m with the ally at 5m on the same line, so the javelin must pass the
                // ally to reach the enemy.
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 25f);
                TeleportHelper.TeleportBody(ally, origin + Vector3.forward * 5f);
                yield return new WaitForFixedUpdate();
                yield return null;
                Aim(owner, enemy);
                allyHealth = ally.healthComponent.health;
                // Ten stacks of BleedOnHit give ten percent each, so the javelin's hit is certain
                // to apply Bleed if on-hit items run.
                owner.inventory.GiveItem(RoR2Content.Items.BleedOnHit, 10);
                phase = "javelin";
                javelinHits = 0;
                hitCoefficients.Clear();
                // Reset so the failure message shows only an impact from this throw.
                MeltatixJavelinTeamFilter.ValidationLastImpact = "none";
                owner.skillLocator.special.ResetStock();
                Check(owner.skillLocator.special.ExecuteIfReady(), "Javelin special activates");
                // Polls up to 2s of real time for a live projectile owned by Meltatix that carries
                // the javelin team filter.
                float deadline = Time.realtimeSinceStartup + 2f;
                ProjectileController liveJavelin = null;
                while (!liveJavelin && Time.realtimeSinceStartup < deadline)
                {
                    liveJavelin = (from p in UnityEngine.Object.FindObjectsOfType<ProjectileController>()
                                   where p && p.owner == owner.gameObject &&
                                         p.GetComponent<MeltatixJavelinTeamFilter>()
                                   select p).FirstOrDefault();
                    if (!liveJavelin) yield return new WaitForFixedUpdate();
                }
                // The proc coefficient must be exactly 1.
                bool physicalJavelin = liveJavelin && liveJavelin.owner == owner.gameObject &&
                    liveJavelin.procCoefficient == 1f;
                Check(physicalJavelin, "A physical javelin spawns with the correct owner and proc coefficient (aim=" +
                    owner.inputBank.aimDirection + ", owner aim origin=" + owner.aimOrigin +
                    ", enemy core=" + enemy.corePosition + ", projectile=" +
                    (liveJavelin ? liveJavelin.transform.position.ToString() : "missing") + ")");
                yield return new WaitForSeconds(1.0f);
                // The coefficient test is vacuous with an empty list, so the hit count is checked
                // alongside it.
                Check(javelinHits == 1 && hitCoefficients.All(value => value == 1f),
                    "Javelin deals one native projectile hit (hits=" + javelinHits +
                    ", last impact=" + MeltatixJavelinTeamFilter.ValidationLastImpact + ")");
                Check(javelinHits == 1 && ally.healthComponent.health == allyHealth,
                    "Javelin passes through an allied detached model hurtbox to strike the enemy behind it");
                Check(enemy.HasBuff(RoR2Content.Buffs.Bleeding),
                    "Javelin activates an inherited on-hit item callback (guaranteed Bleed)");

                // A 0.3m wall at 8m lies between the owner and the enemy 25m away.
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.layer = LayerIndex.world.intVal;
                wall.transform.position = origin + Vector3.forward * 8f + Vector3.up * 2f;
                wall.transform.localScale = new Vector3(14f, 8f, 0.3f);
                Physics.SyncTransforms();
                javelinHits = 0;
                owner.skillLocator.special.ResetStock();
                owner.skillLocator.special.ExecuteIfReady();
                yield return new WaitForSeconds(1.3f);
                // Besides no hits, no team-filter component may remain, showing the projectile was
                // removed on the wall.
                Check(javelinHits == 0 && !UnityEngine.Object.FindObjectsOfType<MeltatixJavelinTeamFilter>().Any(),
                    "Javelin collides with thin terrain and cannot hit an enemy behind it");
            }
            finally
            {
                // Restoration runs whether the checks finish or the iterator throws.
                GlobalEventManager.onServerDamageDealt -= observe;
                owner.inputBank.skill1.PushState(false);
                owner.inputBank.skill2.PushState(false);
                owner.inputBank.moveVector = Vector3.zero;
                shield.EndGuard();
                owner.baseAttackSpeed = originalAttackSpeed;
                owner.RecalculateStats();
                // Clamped because health above maxHealth is not kept once stats are recalculated.
                owner.healthComponent.Networkhealth = Mathf.Min(originalHealth, owner.maxHealth);

                // Only the stacks added during the run are removed, so items the owner already had
                // are kept.
                int extraBleed = owner.inventory.GetItemCount(RoR2Content.Items.BleedOnHit) -
                                 originalBleed;
                if (extraBleed > 0) owner.inventory.RemoveItemPermanent(
                    RoR2Content.Items.BleedOnHit, extraBleed);
                // Two loops bring the HiddenInvincibility count back to exactly the saved value,
                // removing surplus or adding back stacks used up.
                while (owner.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) >
                       originalInvincibility)
                    owner.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                while (owner.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) <
                       originalInvincibility)
                    owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                owner.ClearTimedBuffs(CombatContent.RiposteBuff);
                // The enemy may have been destroyed during the run, so it is tested before its
                // motor is touched.
                if (enemy)
                {
                    if (enemy.characterMotor)
                        enemy.characterMotor.enabled = enemyMotorEnabled;
                }
                if (wall) UnityEngine.Object.Destroy(wall);
                if (lowHurtboxProbe) UnityEngine.Object.Destroy(lowHurtboxProbe);
                if (allyMaster)
                {
                    allyMaster.DestroyBody();
                    UnityEngine.Object.Destroy(allyMaster.gameObject);
                }
            }
        }

        /// <summary>
        /// Builds a 5-damage hit from attacker onto the victim's core with proc coefficient 0, so
        /// probes cannot trigger on-hit items, and with no DoT index unless the caller sets one.
        /// </summary>
        private static DamageInfo ShieldProbe(CharacterBody attacker,
            CharacterBody victim, DamageType type)
        {
            return new DamageInfo
            {
                attacker = attacker.gameObject, inflictor = attacker.gameObject,
                damage = 5f, position = victim.corePosition,
                procCoefficient = 0f, damageType = (DamageTypeCombo)type,
                dotIndex = DotController.DotIndex.None
            };
        }
    }
}
