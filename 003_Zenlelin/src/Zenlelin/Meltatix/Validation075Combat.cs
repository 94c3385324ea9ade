/*
 * Runs a coroutine that drives a character body through a fixed sequence of combat probes against
 * an enemy body, reporting each result through the check callback as a pass flag plus a message. A
 * server damage listener fills a shared hit list that the combo probes clear and count. A hook on
 * CharacterBody.AddBuff records the call stack of the latest hidden-invincibility grant to the
 * owner. The probes run in order: combo at two attack speeds, finisher reach, Bulwark barrier,
 * damage-credit counting, ally armor, projectile ward, legion Rally, and the RallyStep dash. Owner
 * stats, pools, motor state and hidden-invincibility stacks are captured up front and put back in
 * the finally block, which also unhooks, unsubscribes and destroys fixtures.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.UI;
using Facepunch.Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;
using MonoMod.RuntimeDetour;
namespace Zenlelin.Meltatix {
internal static class Validation075Combat {
    /// <summary>
    /// Must be driven as a coroutine because it yields fixed updates and timed waits. The owner
    /// needs EntityStateMachines named "Weapon" and "Body", or First throws before the try starts.
    /// It also needs a ShieldController and a CombatProtection component.
    /// </summary>
    internal static IEnumerator Run(CharacterBody owner, CharacterBody enemy,
        Vector3 origin, System.Action<bool, string> check) {
        // Shared with the observe lambda and cleared before each combo probe, so each count covers
        // only that probe's hits.
        List<Hit> hits = new();
        System.Action<DamageReport> observe = report => {
            // Only hits from owner to enemy that dealt positive damage are kept. Projectile is
            // true when the inflictor has a ProjectileController, and that flag is how the spear
            // finisher is told apart from melee swings.
            if (report.attackerBody == owner && report.victimBody == enemy && report.damageDealt > 0f) hits.Add(new Hit {
                Damage = report.damageInfo.damage,
                Proc = report.damageInfo.procCoefficient,
                Projectile = report.damageInfo.inflictor &&
                    report.damageInfo.inflictor.GetComponent<ProjectileController>() != null });
        };
        // Subscribed before any probe runs and unsubscribed in the finally block.
        GlobalEventManager.onServerDamageDealt += observe;
        // These originals are written back in the finally block after the probes change them.
        float attack = owner.baseAttackSpeed, crit = owner.baseCrit;
        float barrier = owner.healthComponent.barrier, health = owner.healthComponent.health,
            shieldAmount = owner.healthComponent.shield;
        // Stack count saved because ClearInvincibility removes every stack during the run. The
        // finally block re-adds this many.
        int invincible = owner.GetBuffCount(RoR2.RoR2Content.Buffs.HiddenInvincibility);
        // Stays as this message if the hook never sees a grant. It is reported at the
        // damage-credit probe.
        string invincibilitySource = "no later AddBuff observed";
        // Record the native caller that grants the owner hidden invincibility
        // while preserving the call's semantics.
        var invincibilityTrace = new Hook(
            typeof(CharacterBody).GetMethod("AddBuff", BindingFlags.Instance | BindingFlags.Public,
                null, new[] { typeof(BuffIndex) }, null),
            new System.Action<System.Action<CharacterBody, BuffIndex>, CharacterBody, BuffIndex>(
                (original, target, buff) => {
                    if (target == owner && buff == RoR2.RoR2Content.Buffs.HiddenInvincibility.buffIndex) {
                        // Each matching grant overwrites the previous trace, so only the most
                        // recent caller is reported.
                        invincibilitySource = new System.Diagnostics.StackTrace().ToString();
                    }
                    // Always forwards to the original, so the buff is still applied for every
                    // target.
                    original(target, buff);
                })); bool motorEnabled = owner.characterMotor.enabled;
        // Declared outside the try so the finally block can clean them up however the try exits.
        CharacterMaster allyMaster = null; var fixtures = new List<GameObject>();
        // May be null, in which case the legion summon and Rally probes are skipped.
        var roster = owner.GetComponent<LegionRoster>();
        EntityStateMachine weapon = owner.GetComponents<EntityStateMachine>().
            First(m => m.customName == "Weapon"),
            bodyMachine = owner.GetComponents<EntityStateMachine>().
                First(m => m.customName == "Body");
        try {
            // Put the synthetic owner through the engine's native reset exactly once.
            // Without this, leftover review fixture movement input makes Idle choose a
            // walk animation and the controller honestly re-enter on every main tick.
            bodyMachine.SetNextState(new Idle());
            // Two fixed updates give the state machine time to swap in the queued Idle state
            // before the check reads it.
            yield return new WaitForFixedUpdate(); yield return new WaitForFixedUpdate();
            check(bodyMachine.state is Idle,
                "075 synthetic owner Body reached native Idle before mechanics probes");
            // Releases both skill buttons and clears movement so only the states forced below
            // drive the body.
            owner.inputBank.skill1.PushState(false); owner.inputBank.skill2.PushState(false);
            owner.inputBank.moveVector = Vector3.zero;
            // With zero crit chance no hit is critical, so each damage should match owner.damage
            // times the configured coefficient.
            owner.baseCrit = 0f;
            owner.ClearTimedBuffs(CombatContent.RiposteBuff);
            ClearInvincibility(owner);
            // Hold the owner still; this validates native hit timing without
            // turn assistance, chase movement, or dash displacement hiding death.
            owner.characterMotor.enabled = false;
            owner.GetComponent<ShieldController>().EndGuard();
            // Runs the same combo at normal and extreme attack speed. At 1000 the combo window
            // nearly collapses, yet exactly three hits are still required.
            foreach (float speed in new[] { 1f, 1000f }) {
                owner.baseAttackSpeed = speed; owner.RecalculateStats();
                // Positions are reset every pass, with the enemy 1.5 units straight ahead of the
                // owner.
                TeleportHelper.TeleportBody(owner, origin);
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 1.5f);
                Aim(owner, enemy); hits.Clear();
                weapon.SetNextState(new LegionCombination());
                // The wait scales with attack speed plus a 0.35 s margin. With a ComboDuration of
                // 1.5 it is 1.85 s at speed 1 and about 0.3515 s at speed 1000.
                yield return new WaitForSeconds(AlternativeTuning.ComboDuration.Value /
                    owner.attackSpeed + 0.35f);
                // Hits are classified by proc coefficient: 0.7 counts as a melee swing, and 1 with
                // a projectile inflictor counts as the spear.
                Hit[] melee = hits.Where(r => r.Proc == 0.7f).ToArray();
                Hit[] spear = hits.Where(r => r.Proc == 1f && r.Projectile).ToArray();
                // The total must also be exactly 3, so any extra hit fails the check even when
                // both classified counts match.
                check(melee.Length == 2 && spear.Length == 1 && hits.Count == 3,
                    "075 combo speed=" + speed + " native reports exactly two melee and one spear (all=" +
                    hits.Count + ", spear=" + spear.Length + ")");
                // Damage is compared with a 0.01 tolerance against owner.damage times the
                // configured opening and finisher multipliers.
                check(melee.All(r => Mathf.Abs(r.Damage - owner.damage *
                        AlternativeTuning.ComboDamage.Value) < .01f) &&
                    spear.All(r => Mathf.Abs(r.Damage - owner.damage *
                        AlternativeTuning.ComboFinisher.Value) < .01f),
                    "075 combo preserves configured opening/finisher damage and native .7/.7/1 proc");
            }
            // The finisher deliberately remains a spear/projectile and may leave melee reach.
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 12f);
            // The enemy now stands 12 units away. Within 0.4 s the combo must land exactly one
            // hit, and it must be the proc-1 finisher.
            Aim(owner, enemy); hits.Clear();
            weapon.SetNextState(new LegionCombination());
            yield return new WaitForSeconds(.4f);
            check(hits.Count == 1 && hits[0].Proc == 1f,
                "075 combo finisher reaches ranged enemy without phantom third melee");
            // Attack speed goes back to its original value before the later probes so their
            // timings use normal speed.
            owner.baseAttackSpeed = attack; owner.RecalculateStats();

            // Barrier is zeroed first so the reading after GrantBulwark is exactly what it added.
            // With maxHealth 200 that is 50.
            owner.healthComponent.Networkbarrier = 0f;
            CombatBuffs.GrantBulwark(owner);
            float granted = owner.healthComponent.barrier;
            check(Mathf.Abs(granted - owner.maxHealth * .25f) < .1f,
                "075 Bulwark grants native quarter-health barrier");
            // Ten damage bypassing armor and block must lower both the health component's barrier
            // and the CombatProtection owned-barrier budget.
            owner.healthComponent.TakeDamage(new DamageInfo {
                attacker = enemy.gameObject, inflictor = enemy.gameObject, damage = 10f,
                procCoefficient = 0f, position = owner.corePosition,
                damageType = DamageType.BypassArmor | DamageType.BypassBlock });
            check(owner.healthComponent.barrier < granted &&
                owner.GetComponent<CombatProtection>().BarrierOwned < granted,
                "075 native incoming damage consumes owned Bulwark barrier budget");
            // Starts the ShieldGuard cast from the reduced barrier. After 0.4 s the state must
            // have ended while the barrier has grown above this value.
            float preserved = owner.healthComponent.barrier;
            weapon.SetNextState(new ShieldGuard());
            yield return new WaitForSeconds(.4f);
            check(!(weapon.state is ShieldGuard) && owner.healthComponent.barrier > preserved,
                "075 Bulwark short cast releases control while native barrier survives");

            // Barrier and shield are zeroed and health is full, so the damage probes below hit
            // health directly.
            owner.healthComponent.Networkbarrier = 0f; owner.healthComponent.Networkshield = 0f;
            owner.healthComponent.Networkhealth = owner.maxHealth;
            CombatBuffs.GrantProtection(owner);
            var progress = owner.GetComponent<MeltatixProgress>();
            // Without a MeltatixProgress component the counter reads 0 and every counter clause
            // below passes.
            uint beforeCap = progress ? (uint)progress.ProtectiveHits : 0u;
            // Turns on the damage audit whose LastDamageAudit text is put into the messages. The
            // finally block turns it off.
            CombatBuffs.CaptureDamageAudit = true;
            // Always passes; it only records which caller last granted hidden invincibility.
            check(true, "075 damage fixture immunity source: " + invincibilitySource);
            // Cleared before and after a fixed update, so a grant made during that tick can't
            // absorb the capped hit.
            ClearInvincibility(owner);
            yield return new WaitForFixedUpdate();
            ClearInvincibility(owner);
            // Damage of 10000 times max health flagged NonLethal. The owner must survive with less
            // health, the hit must not be rejected, and ProtectiveHits must not change.
            var capped = new DamageInfo {
                attacker = enemy.gameObject, inflictor = enemy.gameObject,
                damage = owner.maxHealth * 10000f, procCoefficient = 0f, position = owner.corePosition,
                dotIndex = DotController.DotIndex.None,
                damageType = DamageType.NonLethal | DamageType.BypassBlock };
            float cappedBefore = owner.healthComponent.health;
            owner.healthComponent.TakeDamage(capped);
            check(owner.healthComponent.alive && owner.healthComponent.health < cappedBefore &&
                !capped.rejected && (!progress || progress.ProtectiveHits == beforeCap),
                "075 native nonlethal/OSP capped damage earns no speculative armor mitigation (before=" +
                cappedBefore + ", remaining=" + owner.healthComponent.health + ", audit=" +
                CombatBuffs.LastDamageAudit + ")");
            // Health is refilled and 0.3 s passes before the ordinary-damage probe.
            owner.healthComponent.Networkhealth = owner.maxHealth;
            yield return new WaitForSeconds(.3f);
            ClearInvincibility(owner);
            float ordinaryBefore = owner.healthComponent.health;
            // A plain 6-damage hit must reduce health and raise ProtectiveHits by exactly one from
            // this snapshot.
            uint ordinaryHits = progress ? (uint)progress.ProtectiveHits : 0u;
            owner.healthComponent.TakeDamage(new DamageInfo {
                attacker = enemy.gameObject, inflictor = enemy.gameObject, damage = 6f,
                procCoefficient = 0f, position = owner.corePosition, damageType = DamageType.BypassBlock });
            check(owner.healthComponent.health < ordinaryBefore &&
                (!progress || progress.ProtectiveHits == ordinaryHits + 1u),
                "075 ordinary native armor-mitigated damage still earns exactly one protection event (before=" +
                ordinaryBefore + ", after=" + owner.healthComponent.health + ", progress=" + ordinaryHits +
                "->" + (progress ? (uint)progress.ProtectiveHits : 0u) +
                ", god=" + owner.healthComponent.godMode +
                ", immune=" + owner.HasBuff(RoR2.RoR2Content.Buffs.Immune) +
                ", hidden=" + owner.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility) +
                ", audit=" + CombatBuffs.LastDamageAudit + ")");
            ClearInvincibility(owner);
            // A 2-damage critical hit must leave ProtectiveHits unchanged from this snapshot.
            uint critHits = progress ? (uint)progress.ProtectiveHits : 0u;
            owner.healthComponent.TakeDamage(new DamageInfo {
                attacker = enemy.gameObject, inflictor = enemy.gameObject, damage = 2f, crit = true,
                procCoefficient = 0f, position = owner.corePosition, damageType = DamageType.BypassBlock });
            check(!progress || progress.ProtectiveHits == critHits,
                "075 ambiguous critical damage does not earn inferred armor credit");
            owner.healthComponent.Networkhealth = owner.maxHealth;

            // Spawns a Merc body under a Commando master on the owner's team, 8 units to the
            // right. Its AI brains are turned off before spawn so it stays idle as an armor
            // target.
            allyMaster = new MasterSummon {
                masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"),
                position = origin + Vector3.right * 8f, rotation = Quaternion.identity,
                teamIndexOverride = owner.teamComponent.teamIndex, ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                preSpawnSetupCallback = master => {
                    master.bodyPrefab = BodyCatalog.FindBodyPrefab("MercBody");
                    master.preventGameOver = true;
                    foreach (BaseAI brain in master.GetComponents<BaseAI>()) brain.enabled = false;
                } }.Perform();
            CharacterBody ally = allyMaster ? allyMaster.GetBody() : null;
            check(ally, "075 native allied armor fixture spawned");
            if (ally) {
                // With the motor off the ally can't drift out of range between checks.
                if (ally.characterMotor) ally.characterMotor.enabled = false;
                ally.RecalculateStats();
                yield return new WaitForSeconds(.2f);
                // Armor is read after a 0.2 s settle and serves as the baseline for the +20
                // checks.
                float armorBefore = ally.armor;
                CombatBuffs.GrantProtection(owner);
                yield return new WaitForSeconds(.1f);
                check(ally.HasBuff(AlternativeContent.ProtectionBuff) &&
                    Mathf.Abs(ally.armor - armorBefore - 20f) < .1f,
                    "075 living ally within12m receives20armor (buff=" +
                    ally.GetBuffCount(AlternativeContent.ProtectionBuff) + ", before=" + armorBefore +
                    ", after=" + ally.armor + ", distance=" +
                    Vector3.Distance(owner.corePosition, ally.corePosition) + ", owner=" +
                    owner.corePosition + ", ally=" + ally.corePosition + ")");
                // A second grant must leave exactly one stack and still only +20 armor.
                CombatBuffs.GrantProtection(owner);
                yield return new WaitForSeconds(.1f);
                check(ally.GetBuffCount(AlternativeContent.ProtectionBuff) == 1 &&
                    Mathf.Abs(ally.armor - armorBefore - 20f) < .1f,
                    "075 repeated armor cast refreshes one nonstacking buff (buff=" +
                    ally.GetBuffCount(AlternativeContent.ProtectionBuff) + ", armor=" + ally.armor + ")");
                // Waits 6.1 s after the second grant; by then the buff must be gone.
                yield return new WaitForSeconds(6.1f);
                check(!ally.HasBuff(AlternativeContent.ProtectionBuff),
                    "075 armor lease expires after six seconds");
                // A thin cube 4 units right sits between the owner at the origin and the ally at 8
                // units. A fresh grant must not reach the ally through it.
                GameObject wall = Wall(origin + Vector3.right * 4f, new(.4f, 8f, 8f));
                fixtures.Add(wall);
                CombatBuffs.GrantProtection(owner);
                yield return new WaitForFixedUpdate();
                check(!ally.HasBuff(AlternativeContent.ProtectionBuff),
                    "075 armor cast cannot cross terrain LOS");
                // Removed from the list as well, so the finally loop doesn't handle it again.
                Object.Destroy(wall); fixtures.Remove(wall);
            }

            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 20f);
            owner.inputBank.aimDirection = Vector3.forward;
            // A bare prefab copy with colliders off, so it can't hit anything. It only serves to
            // test Deflection.Eligible, first with cannotBeDeleted set and then with BypassBlock
            // damage.
            GameObject probe = Object.Instantiate(CombatContent.JavelinProjectile);
            fixtures.Add(probe);
            foreach (Collider collider in probe.GetComponents<Collider>()) collider.enabled = false;
            var probeController = probe.GetComponent<ProjectileController>();
            probeController.cannotBeDeleted = true;
            check(!Deflection.Eligible(probeController), "075 ward rejects undeletable projectile");
            probeController.cannotBeDeleted = false;
            probe.GetComponent<ProjectileDamage>().damageType = DamageType.BypassBlock;
            check(!Deflection.Eligible(probeController), "075 ward rejects unblockable projectile");
            Object.Destroy(probe); fixtures.Remove(probe);
            // After 0.4 s the Deflection state must have exited while the ward stays active, the
            // ward buff is present, and general guarding is off.
            weapon.SetNextState(new Deflection());
            yield return new WaitForSeconds(.4f);
            var shield = owner.GetComponent<ShieldController>();
            check(!(weapon.state is Deflection) && shield.Deflecting &&
                owner.HasBuff(AlternativeContent.WardBuff) && !shield.Guarding,
                "075 ward survives short state without general damage guard");
            // An enemy javelin is spawned 3 units in front of the owner and aimed back at it at
            // speed 20. In 0.12 s it covers about 2.4 units, and by then its controller's owner
            // must be the owner body.
            GameObject incoming = ProjectileManager.instance.FireProjectileImmediateServer(new FireProjectileInfo {
                projectilePrefab = CombatContent.JavelinProjectile, owner = enemy.gameObject,
                position = owner.corePosition + Vector3.forward * 3f,
                rotation = Util.QuaternionSafeLookRotation(Vector3.back),
                damage = 10f, force = 0f, crit = false }, null, 0, Time.time);
            if (incoming) incoming.GetComponent<ProjectileSimple>().desiredForwardSpeed = 20f;
            yield return new WaitForSeconds(.12f);
            check(incoming && incoming.GetComponent<ProjectileController>().owner == owner.gameObject,
                "075 persistent ward redirects native hostile projectile after casting state exits");
            // About 4.12 s have passed since the ward cast (0.4 + 0.12 + 3.6), just past the
            // four-second lifetime.
            yield return new WaitForSeconds(3.6f);
            check(!shield.Deflecting && !owner.HasBuff(AlternativeContent.WardBuff),
                "075 ward expires after four seconds");
            if (incoming) NetworkServer.Destroy(incoming);

            // The soldier prefab's base and per-level damage must each equal the configured value
            // times DamageMultiplier, within 0.001.
            check(Mathf.Abs(LegionContent.SoldierBody.GetComponent<CharacterBody>().baseDamage -
                LegionTuning.Damage.Value * LegionTuning.DamageMultiplier.Value) < .001f &&
                Mathf.Abs(LegionContent.SoldierBody.GetComponent<CharacterBody>().levelDamage -
                LegionTuning.DamagePerLevel.Value * LegionTuning.DamageMultiplier.Value) < .001f,
                "075 soldier prefab multiplies preserved custom base and level damage");
            if (roster) {
                check(roster.Summon() == 10,
                    "075 native legion still summons ten soldiers");
                yield return new WaitForSeconds(.5f);
                CharacterBody[] living = roster.Living.ToArray();
                // Per-soldier attack speeds are captured in roster order, and the check after
                // Rally compares them index by index.
                float[] baseline = living.Select(b => b.attackSpeed).ToArray();
                check(roster.Rally() == living.Length,
                    "075 Rally applies to current living soldiers only");
                yield return new WaitForSeconds(.1f);
                check(living.All(b => b.GetBuffCount(AlternativeContent.RallyBuff) == 1) &&
                    living.Select((b, i) => b.attackSpeed > baseline[i]).All(x => x),
                    "075 Rally native stat hook increases soldier attack speed");
                // A second Rally must refresh the buff and keep every soldier at one stack.
                roster.Rally(); yield return new WaitForSeconds(.1f);
                check(living.All(b => b.GetBuffCount(AlternativeContent.RallyBuff) == 1),
                    "075 Rally refresh remains nonstacking");
                // Summoning again brings in a new cohort. Every soldier now in Living must lack
                // the Rally buff.
                roster.Summon(); yield return new WaitForSeconds(.5f);
                check(roster.Living.All(b => !b.HasBuff(AlternativeContent.RallyBuff)),
                    "075 replacement cohort does not inherit prior Rally buff");
                // Total wait since the last summon is 30.1 s (0.5 + 29.6), just past the
                // thirty-second lifetime.
                yield return new WaitForSeconds(29.6f);
                check(!roster.Living.Any(), "075 Rally does not extend the native thirty-second legion lifetime");
            }

            // The motor is re-enabled because the dash probes need real movement. Input points
            // right, toward a wall 3 units away.
            owner.characterMotor.enabled = true;
            TeleportHelper.TeleportBody(owner, origin);
            owner.inputBank.moveVector = Vector3.right; owner.inputBank.aimDirection = Vector3.right;
            GameObject dashWall = Wall(origin + Vector3.right * 3f, new(.5f, 8f, 8f));
            fixtures.Add(dashWall);
            yield return new WaitForFixedUpdate();
            var rally = new RallyStep(); bodyMachine.SetNextState(rally);
            yield return new WaitForSeconds(.45f);
            // The dash must report a wall stop, and the feet must end short of the wall's x
            // position.
            check(rally.StoppedByWall && owner.footPosition.x < origin.x + 3f,
                "075 extended Rally stops at capsule-clearance wall");
            Object.Destroy(dashWall); fixtures.Remove(dashWall);
            // The second dash starts from the origin with no wall in the way. IssuedTravel must be
            // above 7 and at most 7 times DashRange; with DashRange 1.5 the cap is 10.51.
            TeleportHelper.TeleportBody(owner, origin); yield return new WaitForFixedUpdate();
            rally = new RallyStep(); bodyMachine.SetNextState(rally);
            yield return new WaitForSeconds(.45f);
            check(rally.IssuedTravel <= 7f * CombatTuning.DashRange.Value + .01f &&
                rally.IssuedTravel > 7f,
                "075 open Rally uses single common dash range multiplier with bounded travel");
        } finally {
            // Runs when the enumerator completes or an exception leaves the try, undoing the hook,
            // the audit flag and the damage subscription.
            invincibilityTrace.Dispose();
            CombatBuffs.CaptureDamageAudit = false;
            GlobalEventManager.onServerDamageDealt -= observe;
            weapon.SetNextStateToMain(); bodyMachine.SetNextStateToMain();
            // The roster is cleared, and any fixture still alive is destroyed.
            if (roster) roster.Clear(); foreach (var ai in fixtures) if (ai) Object.Destroy(ai);
            if (allyMaster) { allyMaster.DestroyBody();
                NetworkServer.Destroy(allyMaster.gameObject); }
            owner.baseAttackSpeed = attack; owner.baseCrit = crit; owner.RecalculateStats();
            owner.healthComponent.Networkbarrier = barrier; owner.healthComponent.Networkhealth = health;
            owner.healthComponent.Networkshield = shieldAmount; owner.characterMotor.enabled = motorEnabled;
            owner.inputBank.moveVector = Vector3.zero;
            owner.ClearTimedBuffs(AlternativeContent.ProtectionBuff);
            // Re-adds the saved hidden-invincibility stacks one AddBuff call at a time.
            for (int i = 0; i < invincible; i++) owner.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
        }
    }
    /// <summary>
    /// Timed stacks are cleared first. The loop then removes the remaining stacks one by one until
    /// HasBuff reports none.
    /// </summary>
    private static void ClearInvincibility(CharacterBody body) {
        body.ClearTimedBuffs(RoR2.RoR2Content.Buffs.HiddenInvincibility);
        while (body.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility)) {
            body.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
        }
    }
    /// <summary>
    /// Aims from the owner's aim origin at the enemy's core and turns the body to the horizontal
    /// part of that direction. If the enemy is straight above, the projection is zero and so is the
    /// facing.
    /// </summary>
    private static void Aim(CharacterBody owner, CharacterBody enemy) {
        owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized;
        owner.characterDirection.forward = Vector3.ProjectOnPlane(
            owner.inputBank.aimDirection, Vector3.up).normalized;
    }
    /// <summary>
    /// Builds a cube on the world layer, raised one unit above center. Physics.SyncTransforms makes
    /// physics queries see it before the next simulation step.
    /// </summary>
    private static GameObject Wall(Vector3 center, Vector3 scale) {
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "Validation075CombatWall"; wall.layer = LayerIndex.world.intVal;
        wall.transform.position = center + Vector3.up; wall.transform.localScale = scale;
        Physics.SyncTransforms(); return wall;
    }
    /// <summary>
    /// One recorded hit with its damage, proc coefficient and whether a projectile dealt it.
    /// </summary>
    private sealed class Hit { internal float Damage, Proc; internal bool Projectile; }
}
}
