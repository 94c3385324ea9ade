/*
 * A coroutine on the Validation component that plays a Habeas character through scripted casts of
 * its light skill variants and its Jailer orb, then judges each result from server damage reports
 * gathered by a temporary hook. It first fixes time scale, capture framerate, attack speed and
 * crit, and freezes the enemy's motor. It then stages each scene with teleports, temporary walls
 * and spawned fixtures, sets skill states on the "Weapon" or "Body" state machine, and samples
 * results after timed waits. Screenshots and pose checks are queued on captures as closures. A
 * finally block unhooks the observer and restores the saved stats, health, invincibility and time
 * settings, and removes leftover walls, fixtures and owned projectiles.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace Zenlelin.Pantheon {
    sealed partial class Validation : MonoBehaviour {

    IEnumerator HabeasLightChecks(CharacterBody owner, CharacterBody enemy)
    {
        // First throws if no state machine carries the name. The utility skill runs on the "Body"
        // machine and every other cast runs on "Weapon".
        var weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
        var movement = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
        var pose = owner.modelLocator.modelTransform.GetComponent<Habeas.HabeasPose>();
        var model = owner.modelLocator.modelTransform.GetComponent<Habeas.HabeasModelIdentity>();
        // Mesh snapshot taken before any pose runs. The final check compares it element by element
        // to show the new poses never changed the mesh data.
        var oldVertices = model.Renderer.sharedMesh.vertices;
        var oldWeights = model.Renderer.sharedMesh.boneWeights;
        var origin = owner.footPosition;
        // Every value saved here is written back in the finally block.
        float oldScale = Time.timeScale, oldSpeed = owner.baseAttackSpeed, oldCrit = owner.baseCrit, oldHealth = owner.healthComponent.health;
        int oldCapture = Time.captureFramerate;
        // Holds whether the motor exists and is enabled, so the finally block can restore that
        // exact state after the motor is disabled below.
        var enemyMotor = enemy.characterMotor && enemy.characterMotor.enabled;
        // Recorded so the Sanctuary damage test can lift the invincibility buff briefly, and so it
        // is only re-added if it was there at the start.
        var invulnerable = owner.HasBuff(RoR2Content.Buffs.HiddenInvincibility);
        var hits = new List<DamageReport>();
        var darkHits = new List<DamageReport>();
        float darkAt = 0;
        GameObject wall = null;
        var fixtures = new List<CharacterMaster>();
        // Keeps only direct hits from owner that dealt positive damage, so DOT ticks are dropped.
        // Hits are sorted by inflictor component: radiant sources go to hits, the Jailer orb goes
        // to darkHits, and darkAt records the time of the latest orb hit. Anything else is
        // ignored.
        Action<DamageReport> observe = r => {
            if (r.attackerBody != owner || r.damageInfo.dotIndex != DotController.DotIndex.None || r.damageDealt <= 0) return;
            if (r.damageInfo.inflictor && r.damageInfo.inflictor.GetComponent<Habeas.RadiantDamageSource>()) hits.Add(r);
            else if (r.damageInfo.inflictor && r.damageInfo.inflictor.GetComponent<Habeas.OrbSeeking>()) { darkHits.Add(r); darkAt = Time.fixedTime; }
        };
        // Paired with the unsubscribe at the top of the finally block.
        GlobalEventManager.onServerDamageDealt += observe;
        try {
            // Capture framerate fixes the time step of each frame, and the halved time scale slows
            // the game. Together they make the fixed-time waits and captures follow game time
            // rather than render speed.
            Time.captureFramerate = 60; Time.timeScale = 0.5f;
            // Attack speed 1 keeps the durations table below in step with the states. Zero crit
            // keeps every hit at exactly coefficient × owner.damage for the damage comparisons.
            owner.baseAttackSpeed = 1; owner.baseCrit = 0;
            owner.RecalculateStats();
            // Stops the enemy from moving off the spots it is teleported to, so the distances used
            // below hold.
            if (enemy.characterMotor) enemy.characterMotor.enabled = false;
            var skills = new[] { owner.skillLocator.primary, owner.skillLocator.secondary, owner.skillLocator.utility, owner.skillLocator.special };
            // Index 1 of each skill family is taken as the light variant. It must be the second of
            // exactly two variants and need no unlockable.
            Check(skills.All(s => s.skillFamily.variants.Length == 2 && s.skillFamily.variants[1].unlockableDef == null), "Habeas light: four freely selectable alternatives preserve each original skill");
            Check(skills.All(s => s.skillFamily.variants[1].skillDef.icon && s.skillFamily.variants[1].skillDef.icon.texture.width == 128), "Habeas light: all four original 128px light icons assigned");
            var jailer = Habeas.Content.OrbProjectile;
            var impact = jailer.GetComponent<ProjectileImpactExplosion>();
            // A five-second lifetime with no contact destroy or detonation means the orb should
            // explode only on its timer. The 4.9–5.5 s window checked later depends on this.
            Check(impact && Mathf.Abs(impact.lifetime - 5) < .001f && !impact.destroyOnEnemy && !impact.destroyOnWorld
                && !impact.detonateOnEnemy && jailer.GetComponents<Collider>().Any(c => !c.isTrigger), "Habeas Jailer: native five-second homing, no contact detonation and solid terrain collider preserved");
            Check(new[]{Habeas.Content.RiftProjectile, Habeas.LightContent.Wave, Habeas.LightContent.Spear}.All(p => p.GetComponents<Collider>().All(c => c.isTrigger)), "Habeas light: dark rift, radiant wave and spear contain no inherited solid collider");
            Check(jailer.GetComponent<ProjectileDamage>().damageType.damageType == DamageType.Generic
                && impact.blastDamageCoefficient == 1 && impact.blastProcCoefficient == 1 && !impact.fireChildren && !impact.applyDot,
                "Habeas Jailer: no VoidDeath, bypass, child explosions or implicit DOT damage");
            Check(Habeas.LightContent.JailerGhost.GetComponent<Habeas.JailerVisualIdentity>() && !Habeas.LightContent.JailerGhost.GetComponent<Habeas.JailerVisualIdentity>().Explosion
                && Habeas.LightContent.JailerExplosion.GetComponent<Habeas.JailerVisualIdentity>().Explosion,
                "Habeas Jailer: native ghost and explosion provenance registered");
            // Layout: owner at origin, enemy 7 m forward, and a wall 3.5 m forward between them
            // (12 wide, 6 tall, 0.3 thick, centred 3 m up).
            TeleportHelper.TeleportBody(owner, origin);
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 7);
            yield return new WaitForSeconds(.25f);
            owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized;
            wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal;
            wall.transform.position = origin + Vector3.forward * 3.5f + Vector3.up * 3; wall.transform.localScale = new Vector3(12, 6, .3f);
            // Makes the new wall's collider visible to physics right away instead of after the
            // next simulation step.
            Physics.SyncTransforms();
            // Snapshot of the Collapse counter; the Jailer cast is expected to raise it by exactly
            // one.
            int corrupt = Habeas.Corruption.Applications; float castAt = Time.fixedTime;
            weapon.SetNextState(new Habeas.SeekingOrb()); yield return new WaitForSeconds(.8f);
            var seeking = UnityEngine.Object.FindObjectsOfType<Habeas.OrbSeeking>().FirstOrDefault(o => o.GetComponent<ProjectileController>().owner == owner.gameObject);
            // Forward distance the orb has travelled along +Z, or -1 when no owned orb was found
            // so the check fails. The accepted range of 1 to 3.7 m places the orb past launch but
            // no further than just behind the wall's back face at 3.65 m.
            float dark = seeking ? Vector3.Dot(seeking.transform.position - origin, Vector3.forward) : -1;
            Check(seeking && dark > 1 && dark < 3.7f && darkHits.Count == 0, "Habeas Jailer: live orb is blocked by terrain without premature damage (travel=" + dark.ToString("F3") + "m)");
            captures.Enqueue(() => CaptureHabeasLightScene(owner, "habeas-jailer-orb", "jailer-orb"));
            // The wall is removed one frame after the capture is queued, which lets the orb home
            // freely for the rest of its lifetime.
            yield return null; UnityEngine.Object.Destroy(wall); wall = null;
            while (Time.fixedTime < castAt + 4.8f) yield return new WaitForFixedUpdate();
            Check(darkHits.Count == 0, "Habeas Jailer: homing orb does not detonate early");
            // The 6.2 s deadline caps the wait if the orb never explodes; the loop ends on the
            // first dark hit.
            var detonationDeadline = castAt + 6.2f;
            while (darkHits.Count == 0 && Time.fixedTime < detonationDeadline) yield return new WaitForFixedUpdate();
            captures.Enqueue(() => CaptureHabeasLightScene(owner, "habeas-jailer-detonation", "jailer-explosion"));
            yield return null;
            // Passes only with exactly one orb hit on the enemy, landing 4.9 to 5.5 s after the
            // cast. For example, 5.02 s passes and 4.85 s fails.
            bool dot = darkHits.Count(r => r.victimBody == enemy) == 1 && darkAt - castAt >= 4.9f && darkAt - castAt < 5.5f;
            Check(dot, "Habeas Jailer: exactly one controlled timed blast (hits=" + darkHits.Count + ", elapsed=" + (darkAt-castAt).ToString("F3") + "s)");
            // Expected damage is owner.damage × the configured OrbDamage; with crit at zero no
            // multiplier applies. The 0.05 tolerance absorbs float error.
            Check(darkHits.Any(r => r.victimBody == enemy && Mathf.Abs(r.damageInfo.damage - owner.damage * Habeas.Plugin.OrbDamage.Value) < .05f)
                && enemy.healthComponent.alive, "Habeas Jailer: configured original damage retained and victim survives");
            Check(Habeas.Corruption.Applications == corrupt + 1, "Habeas Jailer: original M2 still applies one Collapse stack");
            yield return new WaitForSeconds(3.2f);

            // Parallel tables indexed by skill 0–3: the state type, the duration assumed at attack
            // speed 1, and the name used in labels.
            var types = new[]{typeof(Habeas.RadiantSeverance), typeof(Habeas.LanceOfDawn), typeof(Habeas.Sanctuary), typeof(Habeas.ConsecratedVerdict)};
            var durations = new[]{.67f, .6f, .5f, .7f};
            var names = new[]{"primary", "secondary", "utility", "special"};
            for (int skill=0; skill<4; skill++)
            {
                // Resets state before each skill so one cast cannot leak into the next. Both
                // machines return to main, primary input is released, movement stops, Sanctuary is
                // cleared and owned projectiles are destroyed.
                weapon.SetNextStateToMain(); movement.SetNextStateToMain(); owner.inputBank.skill1.PushState(false);
                owner.inputBank.moveVector = Vector3.zero;
                owner.ClearTimedBuffs(Habeas.LightContent.SanctuaryBuff);
                foreach (var p in UnityEngine.Object.FindObjectsOfType<ProjectileController>().Where(p => p.owner == owner.gameObject).ToArray()) NetworkServer.Destroy(p.gameObject);
                TeleportHelper.TeleportBody(owner, origin);
                // The primary is close range, so its enemy stands at 2.6 m; every other skill uses
                // 6 m.
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * (skill==0 ? 2.6f : 6));
                yield return new WaitForSeconds(.25f);
                owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized;
                owner.characterDirection.forward = Vector3.forward;
                hits.Clear(); corrupt = Habeas.Corruption.Applications;
                // For the secondary, two Merc bodies at 11 and 16 m line up behind the enemy, so
                // the spear can hit three distinct victims. They get huge health and are frozen so
                // they stay alive and in line.
                if (skill==1)
                {
                    foreach (var distance in new[]{11f,16f})
                    {
                        var m = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward*distance, TeamIndex.Monster);
                        fixtures.Add(m);
                        var b = m.GetBody(); b.baseMaxHealth=1000000; b.RecalculateStats(); b.healthComponent.Networkhealth=b.maxHealth; Freeze(b);
                    }
                    yield return new WaitForSeconds(.15f);
                }
                owner.RecalculateStats();
                // Baseline stats taken after recalculation; the Sanctuary checks measure their
                // changes from these.
                float baseArmor = owner.armor, baseRegen = owner.regen;
                float threshold = owner.maxHealth*.25f;
                // The utility test starts at a quarter of max health, leaving room to measure
                // healing.
                if (skill == 2) owner.healthComponent.Networkhealth = threshold;
                int feedbackBefore = FeedbackAudio.Count(owner.gameObject, "cast");
                int pulses = Habeas.ConsecratedField.Pulses;
                var machine = skill==2 ? movement : weapon;
                var state = (EntityStates.EntityState)Activator.CreateInstance(types[skill]);
                ArmLegacyNativeConsumer(owner, state);
                machine.SetNextState(state);
                float start=Time.fixedTime;
                // Phases are fractions of the skill's duration. The primary's 0.67 s, for example,
                // gives samples at about 0.067, 0.228 and 0.509 s after the start.
                var phases = new[]{.1f,.34f,.76f};
                var phaseNames = new[]{"windup","contact","recovery"};
                for (int phase=0; phase<3; phase++)
                {
                    while (Time.fixedTime < start + durations[skill]*phases[phase]) yield return new WaitForFixedUpdate();
                    // The primary expects ActionKind 0; the other skills expect skill + 4, which
                    // gives 5, 6 and 7.
                    int expected = skill==0 ? 0 : skill + 4;
                    string label = "habeas-light-" + names[skill] + "-" + phaseNames[phase];
                    // The pose check runs inside the closure, so ActionKind is read when the
                    // capture runs, not at this point. label and expected are declared inside the
                    // loop, so each closure keeps its own values.
                    captures.Enqueue(() => {
                        Check(pose.ActionKind==expected, "Habeas light: authored phase active " + label);
                        CaptureHabeasRefinement(owner, label, false);
                    });
                    if (phase == 1) {
                        string scene = "habeas-light-" + names[skill] + "-effect";
                        captures.Enqueue(() => CaptureHabeasLightScene(owner, scene, "light"));
                    }
                    yield return null;
                }
                if (skill==2)
                {
                    owner.RecalculateStats();
                    // Expects one buff stack, armor exactly 60 above baseline, and regen raised by
                    // 4% of max health.
                    Check(owner.GetBuffCount(Habeas.LightContent.SanctuaryBuff)==1 && Mathf.Abs(owner.armor-baseArmor-60)<.01f && Mathf.Abs(owner.regen-baseRegen-owner.maxHealth*.04f)<.01f, "Habeas light: Sanctuary grants native +60 armor and 4% max-health regeneration/sec");
                    if (invulnerable) owner.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                    float beforeDamage=owner.healthComponent.health;
                    // A fixed 40-point hit with no proc, used to measure how much the damage is
                    // reduced.
                    owner.healthComponent.TakeDamage(new DamageInfo{attacker=enemy.gameObject, inflictor=enemy.gameObject, damage=40, procCoefficient=0, damageType=DamageType.Generic, position=owner.corePosition});
                    float lost=beforeDamage-owner.healthComponent.health;
                    if (invulnerable) owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                    // The bound 4000/(100+baseArmor) equals 40 × 100/(100+baseArmor), the loss
                    // with base armor alone, so the check needs less loss than that. With
                    // baseArmor 20 the bound is 33.3, while the +60 armor allows about 40 ×
                    // 100/180 ≈ 22.2.
                    Check(lost>0 && lost<4000/(100+baseArmor), "Habeas light: Sanctuary reduces actual incoming damage (lost=" + lost.ToString("F3") + ")");
                    float healingStart = owner.healthComponent.health;
                    yield return new WaitForSeconds(1.5f);
                    float healed = owner.healthComponent.health - healingStart;
                    // Over 1.5 s, 4% per second is about 6% of max health. The window of 4.5% to
                    // 9% (plus base regen for 1.5 s) leaves room for timing jitter.
                    Check(healed > owner.maxHealth * .045f && healed < owner.maxHealth * .09f + baseRegen * 1.5f, "Habeas light: Sanctuary produces bounded actual healing (healed=" + healed.ToString("F3") + ")");
                    // Granting again mimics a recast, which must refresh the buff rather than add
                    // a second stack.
                    Habeas.LightContent.GrantSanctuary(owner); owner.RecalculateStats();
                    Check(owner.GetBuffCount(Habeas.LightContent.SanctuaryBuff)==1 && Mathf.Abs(owner.armor-baseArmor-60)<.01f, "Habeas light: recast refreshes duration without stacking armor or regeneration");
                    yield return new WaitForSeconds(4.2f);
                    owner.RecalculateStats();
                    Check(!owner.HasBuff(Habeas.LightContent.SanctuaryBuff) && Mathf.Abs(owner.armor-baseArmor)<.01f && Mathf.Abs(owner.regen-baseRegen)<.01f, "Habeas light: Sanctuary expires and restores native stats");
                }
                else if (skill==3)
                {
                    yield return new WaitForSeconds(5.2f);
                    // The 5.2 s wait covers the five-second field. Ten pulses of 150% each, half a
                    // second apart, make the stated 300% per second.
                    Check(Habeas.ConsecratedField.Pulses-pulses == 10 && hits.Count(r => r.victimBody == enemy)==10, "Habeas light: consecration deals exactly ten half-second direct pulses");
                    Check(hits.Where(r => r.victimBody == enemy).All(r => Mathf.Abs(r.damageInfo.damage - owner.damage * 1.5f) < .05f), "Habeas light: consecration pulses for 150% each, totaling 300% damage per second");
                    Check(Mathf.Abs(Habeas.ConsecratedField.LastLifetime - 5) < .1f, "Habeas light: consecration expires after five seconds");
                }
                else
                {
                    yield return new WaitForSeconds(1.2f);
                    if (skill==0)
                    {
                        // Only radiant-source hits are in hits, so two entries here mean the sword
                        // and the wave each landed once.
                        var targeted = hits.Where(r => r.victimBody == enemy).ToArray();
                        Check(targeted.Length == 2, "Habeas light: close target receives independent sword and radiant-wave hits");
                        Check(targeted.Any(r => Mathf.Abs(r.damageInfo.damage - owner.damage*2.4f) < .05f)
                            && targeted.Any(r => Mathf.Abs(r.damageInfo.damage - owner.damage*1.8f) < .05f),
                            "Habeas light: primary applies 240% sword plus 180% wave damage");
                    }
                    else
                    {
                        // Three distinct victims means the enemy plus both Merc fixtures were
                        // pierced.
                        bool distinct = hits.Select(r => r.victimBody).Distinct().Count() == 3;
                        Check(distinct, "Habeas light: focused spear actually pierces three aligned enemies (victims=" + hits.Select(r => r.victimBody).Distinct().Count() + ")");
                        Check(hits.All(r => Mathf.Abs(r.damageInfo.damage - owner.damage*6f) < .05f), "Habeas light: spear preserves 600% damage per target");
                    }
                }
                // None of the four light skills may change the Collapse counter.
                Check(Habeas.Corruption.Applications==corrupt, "Habeas light: skill " + names[skill] + " applies no Collapse");
                Check(FeedbackAudio.Count(owner.gameObject, "cast")-feedbackBefore == 1, "Habeas light: " + names[skill] + " requests exactly one verified cast sound");
                Check(hits.All(r => r.damageInfo.procCoefficient>0 && r.damageInfo.procCoefficient<=1), "Habeas light: bounded native proc coefficients for " + names[skill]);
                // Re-enters the state and forces main one fixed step later to test interruption,
                // after which the pose must reset to -1.
                machine.SetNextState((EntityStates.EntityState)Activator.CreateInstance(types[skill]));
                yield return new WaitForFixedUpdate();
                machine.SetNextStateToMain();
                yield return new WaitForFixedUpdate();
                Check(pose.ActionKind==-1, "Habeas light: interrupted " + names[skill] + " restores pose");
                if (skill == 2) {
                    Check(!owner.HasBuff(Habeas.LightContent.SanctuaryBuff), "Habeas light: pre-release interruption grants no Sanctuary buff");
                }
                // Fixtures exist only for the secondary, so they are removed at the end of each
                // loop iteration.
                foreach (var m in fixtures) { m.DestroyBody(); NetworkServer.Destroy(m.gameObject); }
                fixtures.Clear();
            }

            // Final scene: enemy at 9 m and a thicker wall at 4 m. A spear that stops at terrain
            // leaves hits empty for the whole second.
            TeleportHelper.TeleportBody(owner, origin); TeleportHelper.TeleportBody(enemy, origin + Vector3.forward*9);
            owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized;
            wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal;
            wall.transform.position = origin + Vector3.forward*4 + Vector3.up*3; wall.transform.localScale = new Vector3(12,6,.4f);
            Physics.SyncTransforms(); hits.Clear(); weapon.SetNextState(new Habeas.LanceOfDawn()); yield return new WaitForSeconds(1);
            Check(hits.Count==0, "Habeas light: spear stops at solid terrain");
            Check(model.Renderer.sharedMesh.vertices.SequenceEqual(oldVertices) && model.Renderer.sharedMesh.boneWeights.SequenceEqual(oldWeights), "Habeas light: all new poses retain exact original vertices and skin weights");
        } finally {
            GlobalEventManager.onServerDamageDealt -= observe;
            weapon.SetNextStateToMain(); movement.SetNextStateToMain(); owner.ClearTimedBuffs(Habeas.LightContent.SanctuaryBuff);
            owner.baseAttackSpeed = oldSpeed; owner.baseCrit = oldCrit; owner.RecalculateStats();
            // Clamped because max health after the stat restore may be lower than the saved
            // health.
            owner.healthComponent.Networkhealth = Mathf.Min(oldHealth, owner.maxHealth);
            // Re-adds the buff only if it was there at the start and is missing now, so it is
            // never added twice.
            if (invulnerable && !owner.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            if (enemy.characterMotor) enemy.characterMotor.enabled = enemyMotor;
            Time.timeScale = oldScale; Time.captureFramerate = oldCapture;
            if (wall) UnityEngine.Object.Destroy(wall);
            foreach (var m in fixtures) { m.DestroyBody(); NetworkServer.Destroy(m.gameObject); }
            // Clears owned projectiles still alive, such as a spear or orb still in flight when
            // the coroutine ended.
            foreach (var p in UnityEngine.Object.FindObjectsOfType<ProjectileController>().Where(p => p.owner == owner.gameObject).ToArray()) NetworkServer.Destroy(p.gameObject);
        }
    }
    }
}
