/*
 * Runs in-game validation coroutines and checks for the combined hero pack, recording each result
 * through Check. CasterOverhaulChecks spawns two caster heroes and an enemy, drives their "Weapon"
 * state machines into specific skills, and watches CombatEvents.Hit to count hits and record
 * damage on the enemy. CheckConsolidation asserts plugin, body, skill and achievement counts and
 * writes a plain-text skill catalog into the given builder. CombinedLegacyChecks and
 * SjornProgressionChecks run per-hero sub-coroutines by forwarding their yields. The coroutines
 * must be driven by Unity, and CasterOverhaulChecks temporarily changes Plugin.ReducedEffects,
 * restoring it in its finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Zenlelin.Pantheon
{
    internal sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// Runs three phases in a fixed order on the same fixtures: Zues projectile speed and
        /// single hit, Zues chain damage ratio, then the Raven Queen volley, followed by a
        /// reduced-effects probe. Any yield break on a failed fixture still runs the finally block,
        /// which restores the setting, unsubscribes the handler and destroys every spawned master.
        /// </summary>
        private IEnumerator CasterOverhaulChecks(Vector3 origin)
        {
            // Spawn order fixes the indices: 0 is Zues, 1 is Raven Queen, 2 is the enemy target.
            var masters = new List<CharacterMaster>();
            // These three bodies are captured by onHit and stay null until the first wait ends, so
            // the handler ignores any hit before then.
            CharacterBody zues = null;
            CharacterBody raven = null;
            CharacterBody target = null;
            // Filled only by onHit and read by the phase checks below.
            var thunderboltHits = 0;
            var ravenHits = 0;
            var lightningDamage = 0f;
            // Counts only hits whose victim is the target's health component. Skill 60 from Zues
            // increments thunderboltHits, skill 15 from Raven increments ravenHits, and skill 63
            // from Zues records damage.
            Action<CharacterBody, HealthComponent, int, float> onHit = delegate(CharacterBody attacker, HealthComponent victim, int skill, float damage)
            {
                if (!target || victim != target.healthComponent) return;
                if (attacker == zues && skill == 60) thunderboltHits++;
                // The zero test keeps the first recorded damage; a recorded damage of exactly zero
                // would let a later hit overwrite it.
                if (attacker == zues && skill == 63 && lightningDamage == 0f) lightningDamage = damage;
                if (attacker == raven && skill == 15) ravenHits++;
            };
            // Subscribed before the try so the finally block can always unsubscribe it.
            CombatEvents.Hit += onHit;
            // Saved so the finally block can put the user's setting back whatever happens.
            var reduced = Plugin.ReducedEffects.Value;
            try
            {
                Plugin.ReducedEffects.Value = false;
                // The lane sits 22 units right of and 6 units above the origin; both Zues and the
                // target are moved onto it later.
                var zuesLane = origin + Vector3.right * 22f + Vector3.up * 6f;

                masters.Add(Spawn(Content.Bodies[HeroId.Zues], origin, TeamIndex.Player));
                masters.Add(Spawn(Content.Bodies[HeroId.RavenQueen], origin + Vector3.left * 20f, TeamIndex.Player));
                masters.Add(Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward * 29f, TeamIndex.Enemy));
                // Bodies are read only after this wait because GetBody is called on the masters
                // afterwards.
                yield return new WaitForSeconds(0.45f);
                zues = masters[0].GetBody();
                raven = masters[1].GetBody();
                target = masters[2].GetBody();
                Check(zues && raven && target && target.mainHurtBox, "Caster overhaul fixtures spawned with real native bodies and hurtbox");
                if (!zues || !raven || !target || !target.mainHurtBox) yield break;

                // Zero crit keeps damage from randomly doubling, and attack speed 1 keeps skill
                // timing fixed for the speed and ratio checks.
                foreach (var actor in new[] { zues, raven, target })
                {
                    Freeze(actor);
                    actor.baseCrit = 0f;
                    actor.baseAttackSpeed = 1f;
                    actor.RecalculateStats();
                }
                // Give only the throwaway victim enough health to distinguish real
                // coefficients.
                target.baseMaxHealth = 100000f;
                // Zeroing armor, regen and level growth means recorded damage equals raw damage,
                // so a ratio to attack damage is exact.
                target.levelMaxHealth = target.levelRegen = target.levelArmor = target.baseRegen = target.baseArmor = 0f;
                target.RecalculateStats();
                // Health is set after RecalculateStats so it starts at the new maximum.
                target.healthComponent.Networkhealth = target.maxHealth;

                // The target's hurtbox collider is used both for sphere-cast matching and as the
                // aim point.
                var hurt = target.mainHurtBox.GetComponent<Collider>();
                Check(hurt, "Zues: distant native target has a physical hurtbox collider");
                if (!hurt) yield break;
                // Diagnostic only: measured from the spawn positions before the lane move, and
                // Check(true) always passes while logging wall, sweep and selection results.
                var direction = (target.corePosition - zues.aimOrigin).normalized;
                RaycastHit wall;
                var blocked = Physics.Linecast(zues.aimOrigin, target.corePosition, out wall, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                var intendedPath = Physics.SphereCastAll(zues.aimOrigin, 0.4f, direction, 50f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).Any(hit => hit.collider == hurt);
                var resolved = Combat.Target(zues, zues.aimOrigin, direction, 50f, null, 0.65f);
                Check(true, "Zues floor-lane diagnostic: launch=" + zues.aimOrigin.ToString("F2") + ", core=" + target.corePosition.ToString("F2") + ", collider=" + hurt.bounds.center.ToString("F2") + ", aim=" + direction.ToString("F3") + ", wall=" + (blocked ? wall.collider.name : "none") + ", swept collider=" + intendedPath + ", target selectable=" + (resolved == target.healthComponent));

                // The target goes 29 units ahead of Zues on the lane, the same spacing as the
                // first spawn.
                TeleportHelper.TeleportBody(zues, zuesLane);
                TeleportHelper.TeleportBody(target, zuesLane + Vector3.forward * 29f);
                // Waiting one physics step and then syncing transforms lets the following physics
                // queries see the teleported positions.
                yield return new WaitForFixedUpdate();
                Physics.SyncTransforms();
                // The probe loop gives the target up to 8 seconds to become damageable after the
                // teleport.
                var readyDeadline = Time.fixedTime + 8f;
                var readyAt = Time.fixedTime;
                var damageReady = false;
                var initialProtection = ProtectionFlags(target);
                // Each probe deals 1 damage with zero proc coefficient; a drop in health proves
                // damage is accepted, otherwise it retries every 0.25 seconds. Each accepted probe
                // removes 1 of the 100000 health.
                while (!damageReady && Time.fixedTime < readyDeadline)
                {
                    var before = target.healthComponent.health;
                    var probe = new DamageInfo { attacker = zues.gameObject, inflictor = zues.gameObject, damage = 1f, procCoefficient = 0f, position = hurt.bounds.center, damageType = DamageType.Generic };
                    target.healthComponent.TakeDamage(probe);
                    damageReady = target.healthComponent.health < before;
                    if (!damageReady) yield return new WaitForSeconds(0.25f);
                }
                // The message includes elapsed time and protection flags before and after, to show
                // what was blocking damage.
                Check(damageReady, "Zues: the native target accepts a one-damage readiness probe after " + (Time.fixedTime - readyAt).ToString("F2") + "s (" + initialProtection + " -> " + ProtectionFlags(target) + ")");
                if (!damageReady) yield break;
                var zuesController = zues.GetComponent<PantheonCombatController>();
                // Restore the aim at the target's hurtbox before casting.
                AimCaster(zues, hurt.bounds.center);
                // Read after AimCaster so the check uses the aim the skill will cast with.
                var beamAim = Combat.Aim(zues);
                var beamLaunch = zues.aimOrigin;
                // Uses the same 0.4 radius and 50 unit range as the diagnostic, and additionally
                // requires Combat.Clear between launch and hit point.
                Check(Physics.SphereCastAll(beamLaunch, 0.4f, beamAim, 50f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).Any(hit => hit.collider == hurt && Combat.Clear(beamLaunch, hit.point)), "Zues: native swept path resolves the distant target before casting (launch=" + beamLaunch.ToString("F2") + ", hurtbox=" + hurt.bounds.center.ToString("F2") + ")");
                var weapon = CasterWeapon(zues);
                // The private "jobs" list is read by reflection; a projectile job appearing in it
                // is how the cast is detected.
                var jobsField = typeof(PantheonCombatController).GetField("jobs", BindingFlags.Instance | BindingFlags.NonPublic);
                var jobs = (IList)jobsField.GetValue(zuesController);
                weapon.SetNextState(new Skill60());
                // This 2-second deadline also bounds the hit wait below, so both share one window
                // from the cast.
                var deadline = Time.fixedTime + 2f;
                while (jobs.Count == 0 && Time.fixedTime < deadline) yield return new WaitForFixedUpdate();
                Check(jobs.Count == 1, "Zues: native Thunderbolt creates one authoritative travelling projectile");
                var projectile = jobs.Count == 1 ? jobs[0] : null;
                FieldInfo positionField = null;
                if (projectile != null)
                {
                    // The job's public Position field is sampled before and after travel.
                    positionField = projectile.GetType().GetField("Position", BindingFlags.Instance | BindingFlags.Public);
                    var from = (Vector3)positionField.GetValue(projectile);
                    var start = Time.fixedTime;
                    // Sample the travel over four fixed frames.
                    for (var i = 0; i < 4; i++) yield return new WaitForFixedUpdate();
                    var to = (Vector3)positionField.GetValue(projectile);
                    // Speed is distance over elapsed fixed time; for example, with 0.02 s steps,
                    // four frames are 0.08 s, and 5.6 units travelled gives 70 m/s.
                    var speed = Vector3.Distance(from, to) / (Time.fixedTime - start);
                    // Allows a tolerance of 0.15 m/s around 70.
                    Check(Mathf.Abs(speed - 70f) < 0.15f, "Zues: native Thunderbolt travels at " + speed.ToString("F2") + " m/s (expected 70.00)");
                }
                while (thunderboltHits == 0 && Time.fixedTime < deadline) yield return new WaitForFixedUpdate();
                // Reads the same job object after the hit, so it reports its last known position.
                var endpoint = positionField == null ? "none" : ((Vector3)positionField.GetValue(projectile)).ToString("F2");
                Check(thunderboltHits == 1, "Zues: accelerated projectile hits the distant native target once (hits=" + thunderboltHits + ", last resolved point=" + endpoint + ")");
                // Returning the weapon to its main state and clearing the controller keeps
                // Thunderbolt jobs or visuals from leaking into the chain phase.
                weapon.SetNextStateToMain();
                zuesController.Clear();

                // Moves the target 8 units ahead, inside the 45-unit range the following query
                // uses.
                TeleportHelper.TeleportBody(target, zuesLane + Vector3.forward * 8f);
                yield return new WaitForSeconds(0.18f);
                Physics.SyncTransforms();
                AimCaster(zues, target.corePosition);
                Check(Combat.Target(zues, zues.aimOrigin, Combat.Aim(zues), 45f, null, 0.65f) == target.healthComponent, "Zues: native chain target query sees the intended enemy (launch=" + zues.aimOrigin.ToString("F2") + ", target=" + target.corePosition.ToString("F2") + ")");
                weapon.SetNextState(new Skill63());

                // Capture one representative release state.
                deadline = Time.fixedTime + 2f;
                var sawStrike = false;
                // Loops per frame until both a strike visual and a damage value are seen, or 2
                // seconds pass.
                while (Time.fixedTime < deadline && (!sawStrike || lightningDamage == 0f))
                {
                    if (!sawStrike)
                    {
                        var strike = zuesController.OwnedVisuals.FirstOrDefault(visual => visual.SkillId == 63 && visual.Kind == VisualTier.Strike);
                        if (strike)
                        {
                            sawStrike = true;
                            // Requires at least six native instances on the strike visual.
                            Check(strike.NativeInstances.Length >= 6, "Zues: upgraded chain release owns beam, four arc nodes, and endpoint effect");
                            // A local copy is captured so the queued delegate refers to this
                            // strike.
                            var capturedStrike = strike;
                            // The capture is queued on captures rather than performed inside this
                            // loop.
                            captures.Enqueue(delegate { CapturePresentationDetail("caster-overhaul-zues-m2", capturedStrike); });
                        }
                    }
                    yield return null;
                }
                // The ratio is recorded damage over attack damage; for example, 62.4 damage at 12
                // attack damage gives 5.2, which must lie within 0.01.
                var damageRatio = lightningDamage / zues.damage;
                Check(Mathf.Abs(damageRatio - 5.2f) < 0.01f, "Zues: native Chain Lightning deals " + (damageRatio * 100f).ToString("F1") + "% of attack damage to an unarmored target");
                // Reported separately so a missing strike is visible even if the damage check
                // passed.
                if (!sawStrike) Check(false, "Zues: upgraded chain release did not persist through the native capture window");
                yield return null;
                zuesController.Clear();

                var ravenController = raven.GetComponent<PantheonCombatController>();
                // The target is placed 19 units ahead of Raven's feet.
                TeleportHelper.TeleportBody(target, raven.footPosition + Vector3.forward * 19f);
                yield return new WaitForSeconds(0.18f);
                AimCaster(raven, target.corePosition);
                CasterWeapon(raven).SetNextState(new Skill15());
                // This window uses scaled Time.time and always runs the full 2 seconds, so every
                // result below is judged at its end.
                var end = Time.time + 2f;
                var peakActive = 0;
                var captured = 0;
                var nextCapture = 0f;
                var flightObjects = new HashSet<CombatVisual>();
                var stableFlight = false;
                var sawDispersal = false;
                while (Time.time < end)
                {
                    var flying = ravenController.OwnedVisuals.Where(visual => visual.SkillId == 15 && visual.Kind == VisualTier.Volley).ToArray();
                    // Tracks the largest number of volley visuals alive in any single frame.
                    peakActive = Mathf.Max(peakActive, flying.Length);

                    // A stable sample proves the real release kept the same
                    // persistent per-crow flight objects, rather than disposing
                    // and recreating them every frame.
                    foreach (var visual in flying)
                    {
                        // HashSet.Add returns false for a visual already seen, so any visual alive
                        // in two frames marks the flight as stable.
                        if (!flightObjects.Add(visual)) stableFlight = true;
                    }
                    // Queues at most four flight captures, at least 0.065 s apart, labelled with
                    // two digits from "-00" to "-03".
                    if (captured < 4 && Time.time >= nextCapture && flying.Length > 0)
                    {
                        var frame = flying[0];
                        var label = "caster-overhaul-raven-flight-" + captured.ToString("D2");
                        captures.Enqueue(delegate { CapturePresentationDetail(label, frame); });
                        captured++;
                        nextCapture = Time.time + 0.065f;
                    }

                    var impact = ravenController.OwnedVisuals.FirstOrDefault(visual => visual.SkillId == 15 && visual.Kind == VisualTier.Impact);
                    // Dispersal counts only once an impact visual carries a RavenSwarm component
                    // and at least one Raven hit has landed.
                    if (!sawDispersal && impact && ravenHits > 0 && impact.GetComponent<RavenSwarm>())
                    {
                        sawDispersal = true;
                        captures.Enqueue(delegate { CapturePresentationDetail("caster-overhaul-raven-impact", impact); });
                    }
                    yield return null;
                }
                Check(ravenHits == 4 && sawDispersal, "Raven Queen: all four existing seeking shots hit and spawn winged impact dispersal");
                Check(stableFlight && flightObjects.Count == 4 && peakActive <= 4, "Raven Queen: four persistent flight instances with no repeated overlapping record allocations");
                // Destroyed Unity objects compare as false, so All(!visual) passes only when every
                // flight visual has been destroyed.
                Check(ravenController.PendingAttacks == 0 && ravenController.ActiveVisuals == 0 && flightObjects.All(visual => !visual), "Raven Queen: actual volley retires all projectiles and their owned mesh renderers");

                // The lower-cost option is verified without permanently changing
                // its persistent setting.
                Plugin.ReducedEffects.Value = true;
                // A standalone probe object is used to test the reduced setting, and the finally
                // block destroys it even if configuration throws.
                var reducedShot = new GameObject("PantheonReducedCrowProbe");
                try
                {
                    var reducedVisual = reducedShot.AddComponent<CombatVisual>();
                    reducedVisual.Configure(VisualTier.Volley, 0.18f, Element.Soul, HeroId.RavenQueen, 15);
                    reducedVisual.SetPose(origin, origin + Vector3.forward, 0.3f);
                    var reducedSwarm = reducedVisual.GetComponent<RavenSwarm>();
                    // With reduced effects on, the swarm must report two birds and the visual six
                    // renderers.
                    Check(reducedSwarm && reducedSwarm.BirdCount == 2 && reducedVisual.RendererCount == 6, "Raven Queen: reduced effects preserves articulated birds with six mesh renderers");
                }
                finally { Destroy(reducedShot); }
            }
            finally
            {
                Plugin.ReducedEffects.Value = reduced;
                CombatEvents.Hit -= onHit;
                // Missing or already destroyed masters are skipped; the rest lose their body and
                // are destroyed through the network server.
                foreach (var master in masters)
                {
                    if (!master) continue;
                    master.DestroyBody();
                    NetworkServer.Destroy(master.gameObject);
                }
            }
        }

        /// <summary>
        /// Builds a one-line summary of health, god mode and the two invulnerability buffs for
        /// check messages.
        /// </summary>
        private static string ProtectionFlags(CharacterBody target)
        {
            return "health=" + target.healthComponent.health.ToString("F2") +
                   ", god=" + target.healthComponent.godMode +
                   ", invincibility=" + target.HasBuff(RoR2Content.Buffs.HiddenInvincibility) +
                   ", immune=" + target.HasBuff(RoR2Content.Buffs.Immune);
        }

        /// <summary>
        /// First throws if the body has no state machine named "Weapon".
        /// </summary>
        private static EntityStateMachine CasterWeapon(CharacterBody body)
        {
            return body.GetComponents<EntityStateMachine>().First(machine => machine.customName == "Weapon");
        }

        /// <summary>
        /// Sets the input aim toward the point and turns the body to face it horizontally; a point
        /// straight above or below gives a zero facing after projection.
        /// </summary>
        private static void AimCaster(CharacterBody owner, Vector3 target)
        {
            owner.inputBank.aimDirection = (target - owner.aimOrigin).normalized;
            owner.characterDirection.forward = Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized;
        }

        // Asserts that retained bodies, skills and catalogue wording are
        // present exactly once in the unified build.
        private void CheckConsolidation(StringBuilder catalog)
        {
            // Counts every type in the assembly carrying BepInPlugin; exactly one, Plugin itself,
            // must exist.
            var runtimeTypes = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(BepInPlugin), false).Length > 0).ToArray();
            Check(runtimeTypes.Length == 1 && runtimeTypes[0] == typeof(Plugin), "Combined assembly exposes one Pantheon plugin entry");
            // The ten heroes are the four legacy bodies plus the six content bodies.
            Check(LegacyModules.Bodies.Count == 4 && Content.Bodies.Count == 6, "Ten heroes in the combined pack");
            var obsolete = new[] { "com.Zenlelin.HabeasTheDivine", "com.Zenlelin.Meltatix", "com.Zenlelin.Asterius" };
            Check(obsolete.All(id => !Chainloader.PluginInfos.ContainsKey(id)), "Standalone hero plugins are absent; no double registration");
            Check(typeof(Plugin).Assembly.GetManifestResourceNames().All(n => !n.Contains("Summoner") && !n.Contains("PuppetMaster")), "Summoner resources remain outside Pantheon");

            // Sums skill family variants over every GenericSkill on all ten bodies, expecting 119.
            var skillVariants = Content.Bodies.Values.Concat(LegacyModules.Bodies.Values).Sum(body => body.GetComponents<GenericSkill>().Sum(generic => generic.skillFamily.variants.Length));
            Check(skillVariants == 119, "All119 player skill variants registered across ten heroes (actual=" + skillVariants + ")");
            // For each legacy hero, checks single registration, then appends its name and every
            // variant in the four slots to the catalog.
            foreach (var pair in LegacyModules.Bodies)
            {
                var survivor = LegacyModules.Survivors[pair.Key];
                var body = pair.Value;
                var name = Language.GetString(body.GetComponent<CharacterBody>().baseNameToken);
                Check(SurvivorCatalog.allSurvivorDefs.Count(s => s.bodyPrefab && s.bodyPrefab.name == body.name) == 1 && BodyCatalog.FindBodyPrefab(body.name) == body, pair.Key + ": existing body/survivor identity appears exactly once");
                Check(survivor.displayPrefab && survivor.bodyPrefab == body && !survivor.hidden, pair.Key + ": native selection entry and display retained");
                catalog.AppendLine(name.ToUpperInvariant());
                var skillLocator = body.GetComponent<SkillLocator>();
                // The slot index maps to the labels M1, M2, Shift and R in the same order.
                var slots = new[] { skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special };
                for (var slot = 0; slot < 4; slot++)
                {
                    foreach (var variant in slots[slot].skillFamily.variants)
                    {
                        var skill = variant.skillDef;
                        catalog.AppendLine(new[] { "M1", "M2", "Shift", "R" }[slot] + ": " + Language.GetString(skill.skillNameToken));
                        // The regex strips any angle-bracket tags, so "Deal <b>200%</b>" becomes
                        // "Deal 200%", before the cooldown in seconds is appended.
                        catalog.AppendLine("  " + Regex.Replace(Language.GetString(skill.skillDescriptionToken), "<[^>]+>", "") + " Cooldown: " + skill.baseRechargeInterval + "s.");
                        if (variant.unlockableDef) catalog.AppendLine("  Unlock: " + variant.unlockableDef.getHowToUnlockString());
                    }
                }
                catalog.AppendLine();
            }

            // Collects RegisterAchievement attributes from every type in the assembly, expecting
            // 107.
            var registrations = typeof(Plugin).Assembly.GetTypes().SelectMany(t => t.GetCustomAttributes(typeof(RegisterAchievementAttribute), false).Cast<RegisterAchievementAttribute>()).ToArray();
            Check(registrations.Length == 107, "All107 achievement registrations:69 retained,8 Sjorn skills,30 ending skins (actual=" + registrations.Length + ")");
            Check(Zenlelin.Meltatix.Progression.Rules.All(r => AchievementManager.GetAchievementDef(r.Achievement) != null), "Meltatix native achievement identifiers remain registered");
            Check(Zenlelin.Asterius.Progression.Rules.All(r => AchievementManager.GetAchievementDef("Zenlelin.Asterius." + r.Key) != null), "Asterius native achievement identifiers remain registered");
        }

        /// <summary>
        /// When habeasOnly is true only "habeas" runs; otherwise every body except "habeas" and
        /// "sjorn" runs. Sub-coroutines are forwarded by hand through MoveNext so their yields pass
        /// to Unity in sequence.
        /// </summary>
        private IEnumerator CombinedLegacyChecks(Vector3 origin, bool habeasOnly = false)
        {
            foreach (var entry in LegacyModules.Bodies)
            {
                if (entry.Key == "sjorn" || (entry.Key == "habeas") != habeasOnly) continue;
                var master = Spawn(entry.Value, origin, TeamIndex.Player);
                var owner = master.GetBody();
                // The hero gets hidden invincibility, while the frozen enemy gets a million health
                // and no regen so it survives every sub-check.
                owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                var enemyMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward * 4f, TeamIndex.Enemy);
                var enemy = enemyMaster.GetBody();
                enemy.baseMaxHealth = 1000000f;
                enemy.baseRegen = enemy.levelRegen = 0f;
                enemy.RecalculateStats();
                enemy.healthComponent.Networkhealth = enemy.maxHealth;
                Freeze(enemy);
                yield return new WaitForSeconds(2f);
                // Habeas runs its refinement checks in place of the general motion checks.
                var legacy = entry.Key == "habeas" ? HabeasRefinementChecks(owner, enemy) : LegacyMotionChecks(owner, entry.Key);
                while (legacy.MoveNext()) yield return legacy.Current;
                if (entry.Key == "habeas") { var light = HabeasLightChecks(owner, enemy); while (light.MoveNext()) yield return light.Current; }
                if (entry.Key == "habeas") { var wing = WingedGlideChecks(owner); while (wing.MoveNext()) yield return wing.Current; }
                var locomotion = LegacyLocomotionChecks(owner, entry.Key);
                while (locomotion.MoveNext()) yield return locomotion.Current;
                var natives = LegacyNativeConsumerSummary(entry.Key);
                while (natives.MoveNext()) yield return natives.Current;
                var presentation = LegacyPresentationChecks(owner, entry.Key);
                while (presentation.MoveNext()) yield return presentation.Current;
                var materialVisuals = MaterialPolishVisualChecks(owner, entry.Key);
                while (materialVisuals.MoveNext()) yield return materialVisuals.Current;

                var skinVisuals = EndingSkinVisualChecks(owner, entry.Key);
                while (skinVisuals.MoveNext()) yield return skinVisuals.Current;
                // Destroys both actors, waits half a second, then requires both bodies to compare
                // as destroyed.
                master.DestroyBody();
                enemyMaster.DestroyBody();
                NetworkServer.Destroy(master.gameObject);
                NetworkServer.Destroy(enemyMaster.gameObject);
                yield return new WaitForSeconds(0.5f);
                Check(!owner && !enemy, entry.Key + ": consolidated test actors retire cleanly");
            }
        }

        /// <summary>
        /// Asserts eight registered achievement rules, then forwards the native validation
        /// coroutine, which reports through Check.
        /// </summary>
        private IEnumerator SjornProgressionChecks(CharacterBody owner, CharacterBody enemy)
        {
            var rules = Zenlelin.Sjorn.SjornProgression.Rules;
            Check(rules.Count == 8 && rules.All(r => AchievementManager.GetAchievementDef(r.Identity) != null), "Sjorn: eight separate native alternative-skill achievements registered");
            var checks = Zenlelin.Sjorn.SjornProgression.ValidateNative(owner, enemy, Check);
            while (checks.MoveNext()) yield return checks.Current;
        }
    }
}
