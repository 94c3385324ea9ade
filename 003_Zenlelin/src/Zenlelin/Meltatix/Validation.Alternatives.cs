/*
 * Runs a scripted server-side test of each alternative skill in turn, driving the owner's skill
 * slots directly and judging results from the damage the owner deals, buff state and positions.
 * The damage observer and the hits list are shared by every phase; each phase clears hits before
 * firing, so only that phase's damage is counted. Two helper bodies are spawned first: a hostile
 * probe with huge health and an allied body. Every skill override, spawned master, world fixture,
 * projectile and banner is tracked or searched for, and the finally block tears them down and
 * restores the owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Projectile;
using RoR2.Skills;

namespace Zenlelin.Meltatix;

internal sealed partial class Validation : MonoBehaviour
{
    /// <summary>
    /// Coroutine that yields waits between steps, so skill states, physics and projectiles advance
    /// in real game time before each Check reads the result.
    /// </summary>
    private IEnumerator AlternativeChecks(CharacterBody owner, CharacterBody enemy, Vector3 origin)
    {
        // Each skill slot whose definition is overridden, mapped to the SkillDef it was overridden
        // with, so the finally block can unset exactly those overrides.
        Dictionary<GenericSkill, SkillDef> selected = new Dictionary<GenericSkill, SkillDef>();
        List<CharacterMaster> spawned = new List<CharacterMaster>();
        List<GameObject> fixtures = new List<GameObject>();
        List<AltHit> hits = new List<AltHit>();
        ShieldController stats = owner.GetComponent<ShieldController>();
        // Base stats and health are saved here because later steps overwrite them; the finally
        // block writes them back.
        float originalSpeed = owner.baseMoveSpeed;
        float originalAttack = owner.baseAttackSpeed;
        float originalCrit = owner.baseCrit;
        float originalHealth = owner.healthComponent.health;
        bool originalChampion = enemy.isChampion;
        // Counts only direct hits by the owner that dealt positive damage and are not
        // damage-over-time ticks, so a bleed or burn tick cannot inflate hit counts.
        Action<DamageReport> observe = report =>
        {
            if (report.attackerBody == owner && report.victimBody && report.damageDealt > 0f && report.damageInfo.dotIndex == DotController.DotIndex.None)
            {
                hits.Add(new AltHit
                {
                    Target = report.victimBody,
                    Damage = report.damageDealt,
                    Proc = report.damageInfo.procCoefficient,
                });
            }
        };
        // Subscribed before any skill fires and removed in finally, so the handler never outlives
        // the test.
        GlobalEventManager.onServerDamageDealt += observe;
        try
        {
            // Hostile probe 3.1 units ahead of origin, used as a second enemy for reach, piercing
            // and off-axis tests.
            CharacterMaster probeMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward * 3.1f, TeamIndex.Monster);
            spawned.Add(probeMaster);
            CharacterBody probe = probeMaster.GetBody();
            // One million base health keeps the probe alive through every phase; zero regen keeps
            // it from recovering between phases.
            probe.baseMaxHealth = 1000000f;
            probe.levelRegen = probe.baseRegen = 0f;
            probe.RecalculateStats();
            // Health is set after RecalculateStats because maxHealth only reflects the new base
            // value once stats are recalculated.
            probe.healthComponent.Networkhealth = probe.maxHealth;
            Freeze(probe);
            // Allied body 10 units to the right, used as the target for ally-aimed skills and as a
            // body that piercing shots must pass.
            CharacterMaster allyMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.right * 10f, TeamIndex.Player);
            spawned.Add(allyMaster);
            CharacterBody ally = allyMaster.GetBody();
            Freeze(ally);
            yield return new WaitForSeconds(0.3f);
            // After the 0.3 second wait, timed HiddenInvincibility is cleared and any remaining
            // stacks are removed one by one until none are left, so both helpers can take damage.
            foreach (CharacterBody temporary in new[] { probe, ally })
            {
                temporary.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
                while (temporary.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) temporary.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
            // With base attack speed 1 and base crit 0, damage values and timings stay comparable
            // between casts.
            owner.ClearTimedBuffs(CombatContent.RiposteBuff);
            owner.baseAttackSpeed = 1f;
            owner.baseCrit = 0f;
            owner.RecalculateStats();

            UseAlternative(owner.skillLocator.primary, typeof(MeasuredThrust), selected);
            yield return PlaceAlternativeProbe(owner, enemy, origin, 2.8f);
            // The probe is moved back to its spot, and one fixed update plus one frame pass so
            // positions settle before the thrust fires.
            TeleportHelper.TeleportBody(probe, origin + Vector3.forward * 3.1f);
            yield return new WaitForFixedUpdate();
            yield return null;
            // Clearing here discards any damage recorded during setup.
            hits.Clear();
            owner.skillLocator.primary.ResetStock();
            Check(owner.skillLocator.primary.ExecuteIfReady(), "Measured Thrust executes through the primary slot");
            // Waits one thrust interval plus 0.15 seconds, so the single cast has finished but no
            // second cast can start.
            yield return new WaitForSeconds(AlternativeTuning.ThrustInterval.Value + 0.15f);
            // The probe stands 3.1 units ahead, behind the enemy, so a hit on it would mean the
            // thrust struck more than the nearest target.
            Check(hits.Count(h => h.Target == enemy) == 1 && hits.All(h => h.Target != probe),
                "Measured Thrust reaches farther and strikes only the nearest enemy");
            Check(hits.Count == 1 && hits[0].Proc == 1f,
                "Measured Thrust uses one full native item-proc hit");
            // Enemy moved 8 units ahead, out of reach, and probe moved 2.8 ahead but 1.5 to the
            // side; with aim straight forward, any hit means the thrust is too long or too wide.
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 8f);
            TeleportHelper.TeleportBody(probe, origin + Vector3.forward * 2.8f + Vector3.right * 1.5f);
            yield return new WaitForFixedUpdate();
            yield return null;
            owner.inputBank.aimDirection = Vector3.forward;
            hits.Clear();
            owner.skillLocator.primary.ExecuteIfReady();
            yield return new WaitForSeconds(AlternativeTuning.ThrustInterval.Value + 0.1f);
            Check(hits.Count == 0, "Narrow thrust cannot hit an off-axis enemy or a target beyond its reach");

            UseAlternative(owner.skillLocator.primary, typeof(ShieldsideCut), selected);
            yield return PlaceAlternativeProbe(owner, enemy, origin, 1.5f);
            // Probe sent 20 units aside so the cut can only reach the enemy.
            TeleportHelper.TeleportBody(probe, origin + Vector3.right * 20f);
            // Perfect-guard count recorded before the cast so the later check can require that it
            // did not increase.
            int perfectBefore = stats.PerfectGuardCount;
            owner.ClearTimedBuffs(CombatContent.RiposteBuff);
            hits.Clear();
            owner.skillLocator.primary.ExecuteIfReady();
            yield return new WaitForFixedUpdate();
            // One fixed update after casting, a generic hit from the enemy is applied directly; it
            // must be rejected while the cut's guard is raised.
            DamageInfo protectedHit = ShieldProbe(enemy, owner, DamageType.Generic);
            owner.healthComponent.TakeDamage(protectedHit);
            Check(stats.Guarding && protectedHit.rejected, "Shieldside Cut blocks a frontal hit during its brief guard");
            // After the cut interval plus 0.1 seconds, the guard window and the swing are both
            // over.
            yield return new WaitForSeconds(AlternativeTuning.CutInterval.Value + 0.1f);
            Check(hits.Count(h => h.Target == enemy) == 1 && stats.PerfectGuardCount == perfectBefore && !stats.RiposteReady,
                "Shieldside Cut deals its weak hit without generating a free perfect-guard riposte");
            Check(!stats.Guarding, "Shieldside Cut lowers its guard after the protected window");
            // A fresh cut is interrupted after one fixed update by forcing Idle; the guard and the
            // walk-speed penalty must both be gone. The 0.99 threshold allows for float rounding
            // of a coefficient of 1.
            owner.skillLocator.primary.ExecuteIfReady();
            yield return new WaitForFixedUpdate();
            owner.skillLocator.primary.stateMachine.SetNextState(new EntityStates.Idle());
            yield return new WaitForFixedUpdate();
            Check(!stats.Guarding && owner.characterMotor.walkSpeedPenaltyCoefficient > 0.99f,
                "Interrupting Shieldside Cut removes guard and movement penalty");

            UseAlternative(owner.skillLocator.primary, typeof(LegionCombination), selected);
            yield return PlaceAlternativeProbe(owner, enemy, origin, 1.5f);
            hits.Clear();
            owner.skillLocator.primary.ExecuteIfReady();
            // Waits the full combo duration plus 0.15 seconds, so all three strikes have landed.
            yield return new WaitForSeconds(AlternativeTuning.ComboDuration.Value + 0.15f);
            AltHit[] comboHits = hits.Where(h => h.Target == enemy).ToArray();
            // Expected proc coefficients in order: 0.7 for each of the two openers and 1.0 for the
            // finisher.
            Check(comboHits.Length == 3 && comboHits.Select(h => h.Proc).SequenceEqual(new[] { .7f, .7f, 1f, }),
                "Legion Combination lands exactly three independently proccing strikes");
            // The finisher must deal more than 1.8 times the first strike, e.g. with an opener of
            // 10, the finisher must exceed 18.
            Check(comboHits.Length == 3 && comboHits[2].Damage > comboHits[0].Damage * 1.8f,
                "Legion Combination's finisher is stronger than its opening strikes");
            hits.Clear();
            owner.skillLocator.primary.ExecuteIfReady();
            // Interrupting at 30% of the combo duration, after the opener but before the later
            // strikes, must leave exactly one recorded hit.
            yield return new WaitForSeconds(AlternativeTuning.ComboDuration.Value * 0.3f);
            owner.skillLocator.primary.stateMachine.SetNextState(new EntityStates.Idle());
            yield return new WaitForSeconds(AlternativeTuning.ComboDuration.Value);
            Check(hits.Count(h => h.Target == enemy) == 1,
                "Interrupting the combo after its opener cancels both remaining hits");

            UseAlternative(owner.skillLocator.secondary, typeof(ShieldCounter), selected);
            yield return PlaceAlternativeProbe(owner, enemy, origin, 1.8f);
            hits.Clear();
            owner.skillLocator.secondary.ResetStock();
            owner.skillLocator.secondary.ExecuteIfReady();
            yield return new WaitForFixedUpdate();
            // The state object is captured after one fixed update; the reference stays valid to
            // read SuccessfulBrace after the state has ended.
            ShieldCounter counterState = owner.skillLocator.secondary.stateMachine.state as ShieldCounter;
            // A hit delivered during the brace is the block that should empower the bash.
            DamageInfo counterIncoming = ShieldProbe(enemy, owner, DamageType.Generic);
            owner.healthComponent.TakeDamage(counterIncoming);
            yield return new WaitForSeconds(0.8f);
            Check(counterIncoming.rejected && counterState != null && counterState.SuccessfulBrace && hits.Count(h => h.Target == enemy) == 1,
                "Shield Counter blocks during its brace and returns one empowered bash");
            // FirstOrDefault yields 0 if no bash landed, which makes the ratio check fail.
            float bracedDamage = hits.Where(h => h.Target == enemy).Select(h => h.Damage).FirstOrDefault();
            owner.ClearTimedBuffs(CombatContent.RiposteBuff);
            hits.Clear();
            owner.skillLocator.secondary.ResetStock();
            // Second cast without any incoming hit, giving the ordinary bash for comparison.
            owner.skillLocator.secondary.ExecuteIfReady();
            yield return new WaitForSeconds(0.8f);
            float missedDamage = hits.Where(h => h.Target == enemy).Select(h => h.Damage).FirstOrDefault();
            // Braced damage must be twice the missed-brace damage within 0.05, e.g. 40 against 20
            // gives 2.0 and passes, while 41 against 20 gives 2.05 and fails.
            Check(missedDamage > 0f && Mathf.Abs(bracedDamage / missedDamage - 2f) < .05f,
                "A missed brace gives the ordinary bash, not the block reward");
            Check(!stats.Guarding, "Timed counter always releases its guard");

            UseAlternative(owner.skillLocator.secondary, typeof(Deflection), selected);
            yield return PlaceAlternativeProbe(owner, enemy, origin, 8f);
            hits.Clear();
            // Deflection counter recorded so the check can require exactly one additional
            // deflection.
            int deflected = stats.ProjectilesDeflected;
            owner.skillLocator.secondary.ResetStock();
            owner.skillLocator.secondary.ExecuteIfReady();
            yield return new WaitForFixedUpdate();
            // A real javelin owned by the enemy, spawned 3 units in front of the owner and pointed
            // back at them, so it arrives inside the deflection window.
            GameObject projectile = ProjectileManager.instance.FireProjectileImmediateServer(new FireProjectileInfo
            {
                projectilePrefab = CombatContent.JavelinProjectile,
                owner = enemy.gameObject,
                position = owner.corePosition + Vector3.forward * 3f,
                rotation = Util.QuaternionSafeLookRotation(Vector3.back),
                damage = 10f,
                force = 0f,
                crit = false,
            }, null, 0, Time.time);
            ProjectileController reflected = projectile.GetComponent<ProjectileController>();
            // At 20 units per second the javelin covers 2 units in the following 0.1 second wait,
            // reaching the owner's guard.
            projectile.GetComponent<ProjectileSimple>().desiredForwardSpeed = 20f;
            yield return new WaitForSeconds(.1f);
            // After deflection the projectile must belong to the owner, carry the player team and
            // be marked as not parryable again, with the counter rising by exactly one.
            Check(reflected && reflected.owner == owner.gameObject && reflected.teamFilter.teamIndex == TeamIndex.Player &&
                !reflected.CanBeParried && stats.ProjectilesDeflected == deflected + 1,
                "Deflection redirects a real hostile projectile and transfers network ownership/team once");
            yield return new WaitForSeconds(.8f);
            // Once the javelin has flown back, it must hit the enemy once with a full 1.0 proc
            // coefficient.
            Check(hits.Count(h => h.Target == enemy) == 1 && hits.Where(h => h.Target == enemy).All(h => h.Proc == 1f),
                "Redirected projectile damages its original team with ordinary native item procs");
            // A throwaway copy with every collider disabled, so it can hit nothing; it only feeds
            // Deflection.Eligible. It is kept in fixtures so the finally block removes it if the
            // run stops early.
            GameObject blocked = UnityEngine.Object.Instantiate(CombatContent.JavelinProjectile);
            fixtures.Add(blocked);
            foreach (Collider c in blocked.GetComponents<Collider>()) c.enabled = false;
            ProjectileController blockedController = blocked.GetComponent<ProjectileController>();
            // Each exclusion rule is tested alone: first cannotBeDeleted, then, after resetting
            // that flag, the VoidDeath damage type.
            blockedController.cannotBeDeleted = true;
            Check(!Deflection.Eligible(blockedController), "Deflection excludes protected projectiles");
            blockedController.cannotBeDeleted = false;
            blocked.GetComponent<ProjectileDamage>().damageType = (DamageTypeCombo)DamageType.VoidDeath;
            Check(!Deflection.Eligible(blockedController), "Deflection excludes native void execution projectiles");
            UnityEngine.Object.Destroy(blocked);
            fixtures.Remove(blocked);

            UseAlternative(owner.skillLocator.utility, typeof(RallyStep), selected);
            UseAlternative(owner.skillLocator.secondary, typeof(ShieldGuard), selected);
            yield return PlaceAlternativeProbe(owner, enemy, origin, 20f);
            owner.inputBank.skill2.PushState(true);
            owner.skillLocator.secondary.ResetStock();
            owner.skillLocator.secondary.ExecuteIfReady();
            yield return new WaitForFixedUpdate();
            // Movement points right while aim points forward, so displacement shows whether the
            // step follows movement input or aim.
            owner.inputBank.moveVector = Vector3.right;
            owner.inputBank.aimDirection = Vector3.forward;
            int rallies = stats.RalliesCompleted;
            Vector3 start = owner.footPosition;
            owner.skillLocator.utility.ResetStock();
            Check(owner.skillLocator.utility.ExecuteIfReady(), "Rally activates through its utility slot (body=" + owner.skillLocator.utility.stateMachine.state.GetType().Name + ", pending=" + owner.skillLocator.utility.stateMachine.HasPendingState() + ")");
            yield return new WaitForFixedUpdate();
            RallyStep rallyState = owner.skillLocator.utility.stateMachine.state as RallyStep;
            // A 0.06 second pause is enough for the rally to start but short of its end.
            yield return new WaitForSeconds(.06f);
            Check(stats.Guarding, "Rally's fresh guard survives cancellation of the previous Weapon guard (state=" + owner.skillLocator.utility.stateMachine.state.GetType().Name + ", generation=" + stats.GuardGeneration + ")");
            owner.inputBank.skill2.PushState(false);
            owner.inputBank.moveVector = Vector3.zero;
            yield return new WaitForSeconds(.4f);
            // The step must travel between 5.5 and 8 units along x and drift less than 0.8 along
            // z. The diagnostic values in the message describe the cast state when it fails.
            Vector3 rallyDelta = owner.footPosition - start;
            Check(rallyDelta.x > 5.5f && rallyDelta.x < 8f && Mathf.Abs(rallyDelta.z) < .8f && stats.RalliesCompleted == rallies + 1,
                "Rally Step follows movement input and invokes one regroup (delta=" + rallyDelta + ", cast=" + (rallyState != null) + ", wall=" + (rallyState != null && rallyState.StoppedByWall) + ", travel=" + (rallyState != null ? rallyState.IssuedTravel : -1f) + ", contact=" + ShieldCharge.ValidationLastTerrain + ")");
            Check(!stats.Guarding, "Rally cleans up its frontal guard after movement");

            UseAlternative(owner.skillLocator.utility, typeof(Breach), selected);
            // The first Breach cast has open ground, and the enemy must be hit exactly once
            // however long contact lasts.
            yield return PlaceAlternativeProbe(owner, enemy, origin, 4f);
            hits.Clear();
            owner.skillLocator.utility.ResetStock();
            Check(owner.skillLocator.utility.ExecuteIfReady(), "Breach activates through its utility slot");
            yield return new WaitForFixedUpdate();
            Breach breachState = owner.skillLocator.utility.stateMachine.state as Breach;
            yield return new WaitForSeconds(.6f);
            Check(hits.Count(h => h.Target == enemy) == 1, "Breach damages a contacted enemy only once (hits=" + hits.Count(h => h.Target == enemy) + ", cast=" + (breachState != null) + ", wall=" + (breachState != null && breachState.StoppedByWall) + ", delta=" + (owner.footPosition - origin) + ", contact=" + ShieldCharge.ValidationLastTerrain + ")");
            // A 12 by 8 unit slab only 0.3 units thick, placed 3 units ahead between the owner and
            // the enemy at 6, on the world layer so terrain checks treat it as terrain.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fixtures.Add(wall);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = origin + Vector3.forward * 3f + Vector3.up * 2f;
            wall.transform.localScale = new Vector3(12f, 8f, .3f);
            yield return PlaceAlternativeProbe(owner, enemy, origin, 6f);
            // SyncTransforms makes the new collider visible to physics queries straight away
            // rather than after the next simulation step.
            Physics.SyncTransforms();
            hits.Clear();
            owner.skillLocator.utility.ResetStock();
            owner.skillLocator.utility.ExecuteIfReady();
            yield return new WaitForSeconds(.6f);
            // The owner must stop short of the slab's plane at z plus 3, and no damage may pass
            // through it.
            Check(owner.footPosition.z < origin.z + 3f && hits.Count(h => h.Target == enemy) == 0,
                "Breach stops at thin terrain and cannot hit through it");
            UnityEngine.Object.Destroy(wall);
            fixtures.Remove(wall);
            // Destroy is deferred to the end of the frame, so this yield lets the slab disappear
            // before the next phase.
            yield return null;
            UseAlternative(owner.skillLocator.utility, typeof(Interpose), selected);
            TeleportHelper.TeleportBody(owner, origin);
            // Ally 10 units ahead and enemy 20 to the side, so the dash target is the ally alone.
            TeleportHelper.TeleportBody(ally, origin + Vector3.forward * 10f);
            TeleportHelper.TeleportBody(enemy, origin + Vector3.right * 20f);
            yield return new WaitForFixedUpdate();
            yield return null;
            Aim(owner, ally);
            // A move speed of 14 would carry the owner past the ally if travel were not capped at
            // the ally.
            owner.baseMoveSpeed = 14f;
            owner.RecalculateStats();
            owner.skillLocator.utility.ResetStock();
            owner.skillLocator.utility.ExecuteIfReady();
            yield return new WaitForSeconds(.6f);
            Check(owner.HasBuff(AlternativeContent.InterposeBuff) && ally.HasBuff(AlternativeContent.InterposeBuff),
                "Interpose reaches the aimed ally and protects both bodies");
            // The owner must end behind the ally on z, with at least 39 armor above base.
            Check(owner.footPosition.z < ally.footPosition.z && owner.armor >= owner.baseArmor + 39f,
                "Interpose caps boosted travel before the ally and grants its advertised armor");
            owner.baseMoveSpeed = originalSpeed;
            owner.RecalculateStats();
            // 3.1 seconds leaves a small margin past the three-second buff duration.
            yield return new WaitForSeconds(3.1f);
            Check(!owner.HasBuff(AlternativeContent.InterposeBuff) && !ally.HasBuff(AlternativeContent.InterposeBuff),
                "Interpose protection expires cleanly after three seconds");

            UseAlternative(owner.skillLocator.special, typeof(PinningPilum), selected);
            yield return PlaceAlternativeProbe(owner, enemy, origin, 9f);
            // The probe is placed 14 units ahead behind the enemy, and the ally 4 ahead in the
            // line of fire, so one cast tests piercing and ally pass-through together.
            TeleportHelper.TeleportBody(probe, origin + Vector3.forward * 14f);
            TeleportHelper.TeleportBody(ally, origin + Vector3.forward * 4f);
            yield return new WaitForFixedUpdate();
            yield return null;
            Aim(owner, enemy);
            hits.Clear();
            owner.skillLocator.special.ResetStock();
            owner.skillLocator.special.ExecuteIfReady();
            yield return new WaitForSeconds(1f);
            Check(hits.Count(h => h.Target == enemy) == 1 && hits.Count(h => h.Target == probe) == 1 && hits.All(h => h.Target != ally),
                "Pinning Pilum pierces two enemies once each while passing an ally");
            Check(enemy.HasBuff(RoR2Content.Buffs.Slow50) && probe.HasBuff(RoR2Content.Buffs.Slow50) && hits.All(h => h.Proc == 1f),
                "Pinning Pilum applies native 50% hinder and full item procs");
            // Leftover pilums are removed so the wall check below only sees the pilum it fires.
            foreach (PinningPilumFlight stray in UnityEngine.Object.FindObjectsOfType<PinningPilumFlight>()) NetworkServer.Destroy(stray.gameObject);
            wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fixtures.Add(wall);
            wall.layer = LayerIndex.world.intVal;
            // A slab 0.2 thick at 6 units ahead, between the owner and the enemy; no hit and no
            // surviving pilum means the shot stopped at the wall.
            wall.transform.position = origin + Vector3.forward * 6f + Vector3.up * 2f;
            wall.transform.localScale = new Vector3(12f, 8f, .2f);
            Physics.SyncTransforms();
            hits.Clear();
            owner.skillLocator.special.ResetStock();
            owner.skillLocator.special.ExecuteIfReady();
            yield return new WaitForSeconds(1f);
            Check(hits.Count == 0 && !UnityEngine.Object.FindObjectsOfType<PinningPilumFlight>().Any(),
                "Piercing pilum still stops at a thin solid wall");
            UnityEngine.Object.Destroy(wall);
            fixtures.Remove(wall);

            UseAlternative(owner.skillLocator.special, typeof(StandardOfResolve), selected);
            TeleportHelper.TeleportBody(owner, origin);
            // Ally at 3 and enemy at 4 units ahead, both near the banner, so only team membership
            // decides who gets the buff.
            TeleportHelper.TeleportBody(ally, origin + Vector3.forward * 3f);
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 4f);
            TeleportHelper.TeleportBody(probe, origin + Vector3.right * 20f);
            yield return new WaitForFixedUpdate();
            yield return null;
            float armor = owner.armor;
            owner.healthComponent.Networkhealth = owner.maxHealth - 20f;
            owner.skillLocator.special.ResetStock();
            owner.skillLocator.special.ExecuteIfReady();
            yield return new WaitForSeconds(1f);
            ResolveBanner banner = UnityEngine.Object.FindObjectsOfType<ResolveBanner>().FirstOrDefault(b => b.Owner == owner);
            Check(banner && owner.HasBuff(AlternativeContent.ResolveBuff) && ally.HasBuff(AlternativeContent.ResolveBuff) && !enemy.HasBuff(AlternativeContent.ResolveBuff),
                "Standard creates one networked zone and buffs allies only");
            // Regen must reach at least 0.9% of max health above base, e.g. with 200 max health,
            // base regen plus 1.8.
            Check(owner.armor >= armor + 19f && owner.regen >= owner.baseRegen + owner.maxHealth * .009f,
                "Standard supplies its advertised armor and one-percent regeneration");
            float wounded = owner.healthComponent.health;
            yield return new WaitForSeconds(1f);
            Check(owner.healthComponent.health > wounded, "Standard's regeneration actually restores health");
            // The ally is moved to 12 units ahead; after 0.65 seconds the refresh buff must have
            // lapsed.
            TeleportHelper.TeleportBody(ally, origin + Vector3.forward * 12f);
            yield return new WaitForSeconds(.65f);
            Check(!ally.HasBuff(AlternativeContent.ResolveBuff), "Leaving the banner radius removes its short refresh buff");
            owner.skillLocator.special.ResetStock();
            owner.skillLocator.special.ExecuteIfReady();
            yield return new WaitForSeconds(.9f);
            // The old banner reference compares false once Unity destroys it, and exactly one
            // banner owned by the owner must remain.
            Check(!banner && UnityEngine.Object.FindObjectsOfType<ResolveBanner>().Count(b => b.Owner == owner) == 1,
                "Recasting replaces the owner's previous standard");
            // An 8.5 second wait lets the banner and its buff run out.
            yield return new WaitForSeconds(8.5f);
            Check(!UnityEngine.Object.FindObjectsOfType<ResolveBanner>().Any(b => b.Owner == owner) && !owner.HasBuff(AlternativeContent.ResolveBuff),
                "Standard and its support buff expire without leftovers");
            // (0, 1, 1) is 45 degrees from up and forward is 90 degrees, so the cone must accept
            // the first and reject the second.
            Check(ShieldController.WithinGuardCone(new Vector3(0f, 1f, 1f), Vector3.up) &&
                  !ShieldController.WithinGuardCone(Vector3.forward, Vector3.up),
                "Guard uses the three-dimensional aim cone for elevated attacks");
        }
        finally
        {
            // Cleanup runs in a set order: observer removed, inputs released, overrides unset,
            // guard and buffs cleared, stats restored, objects destroyed, then bodies
            // repositioned.
            GlobalEventManager.onServerDamageDealt -= observe;
            owner.inputBank.skill1.PushState(false);
            owner.inputBank.skill2.PushState(false);
            owner.inputBank.moveVector = Vector3.zero;
            foreach (KeyValuePair<GenericSkill, SkillDef> pair in selected) pair.Key.UnsetSkillOverride(this, pair.Value, GenericSkill.SkillOverridePriority.Contextual);
            stats.EndGuard(); owner.ClearTimedBuffs(CombatContent.RiposteBuff); owner.ClearTimedBuffs(AlternativeContent.ResolveBuff);
            owner.ClearTimedBuffs(AlternativeContent.InterposeBuff);
            owner.baseMoveSpeed = originalSpeed; owner.baseAttackSpeed = originalAttack; owner.baseCrit = originalCrit; owner.RecalculateStats();
            // Health is clamped because the restored stats may lower max health below the saved
            // value.
            owner.healthComponent.Networkhealth = Mathf.Min(originalHealth, owner.maxHealth);
            enemy.isChampion = originalChampion;
            // Local fixtures use Destroy, while networked pilums, banners and masters use
            // NetworkServer.Destroy; each is null-checked in case it was already removed.
            foreach (GameObject fixture in fixtures) if (fixture) Destroy(fixture);
            foreach (PinningPilumFlight flight in UnityEngine.Object.FindObjectsOfType<PinningPilumFlight>()) if (flight) NetworkServer.Destroy(flight.gameObject);
            foreach (ResolveBanner placed in UnityEngine.Object.FindObjectsOfType<ResolveBanner>()) if (placed.Owner == owner) NetworkServer.Destroy(placed.gameObject);
            // Each body is destroyed before its master object.
            foreach (CharacterMaster master in spawned) if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); }
            TeleportHelper.TeleportBody(owner, origin);
            // The enemy is returned 20 units ahead and frozen so later checks start from a still
            // target.
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 20f);
            Freeze(enemy);
        }
    }
}
