/*
 * Runs one hero through a scripted combat test against a single enemy as a Unity coroutine,
 * reporting each result as a pass flag and label through check. It teleports both bodies, presses
 * input buttons or forces entity states directly, waits, and judges the outcome by the
 * controller's counters, buffs, positions and a hits list. The observe handler fills that list
 * from server damage events, and the list is cleared before each measured window. After the shared
 * primary test and the per-skill loop come a terrain-occlusion test and hero-specific passive
 * tests. The finally block undoes inputs, states, attack speed, the enemy motor flag and any
 * spawned objects.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    /// <summary>
    /// Holds no state of its own: everything Run measures lives in locals captured by its closures,
    /// and Aim is its only helper.
    /// </summary>
    internal static class CombatValidation
    {
        /// <summary>
        /// capture is handed a label while each skill is mid-phase, and armMotion gets the skill id
        /// just before that skill's state is forced. All waits use scaled game time or fixed steps.
        /// </summary>
        internal static IEnumerator Run(CharacterBody owner, CharacterBody enemy, Vector3 origin, System.Action<bool, string> check, System.Action<string> capture, System.Action<int> armMotion = null)
        {
            var controller = owner.GetComponent<PantheonCombatController>();
            // The hero enum value is used directly as the index into the catalog, and the check
            // below compares the entry's Id back against it.
            var hero = KitCatalog.Heroes[(int)controller.Hero];
            // Both machines are found by customName with First, which throws if the body has no
            // machine named "Weapon" or "Body".
            var weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            var movement = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            var hits = new List<DamageReport>();
            // Counts only the owner's positive, non-DoT damage against this one enemy, so a single
            // damage-over-time tick or a hit on another body never inflates the counts.
            System.Action<DamageReport> observe = r => { if (r.attackerBody == owner && r.victimBody == enemy && r.damageDealt > 0 && r.damageInfo.dotIndex == DotController.DotIndex.None) hits.Add(r); };
            GlobalEventManager.onServerDamageDealt += observe;
            // These snapshots are restored in finally, and the flight checks compare gravity state
            // against them.
            bool enemyMotor = enemy.characterMotor && enemy.characterMotor.enabled;
            float oldSpeed = owner.baseAttackSpeed;
            bool gravity = owner.characterMotor.useGravity; int antiGravity = owner.characterMotor.gravityParameters.channeledAntiGravityGranterCount;
            GameObject wall = null;
            CharacterMaster memoryVictimMaster = null;
            try
            {
                check(controller && controller.Hero == hero.Id, hero.Name + ": combat controller owns the correct hero");

                // Fixing base attack speed at 1 keeps the cast and hit counts over fixed time
                // windows comparable between heroes.
                owner.baseAttackSpeed = 1f; owner.RecalculateStats();
                TeleportHelper.TeleportBody(owner, origin); TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 2.6f);
                yield return new WaitForSeconds(.25f); Aim(owner, enemy);
                hits.Clear(); int beforeCasts = controller.Casts;
                float until = Time.fixedTime + 2.5f;
                // The button is re-pressed every fixed step for 2.5 s, and the check below then
                // needs at least three casts and three direct hits.
                while (Time.fixedTime < until) { owner.inputBank.skill1.PushState(true); yield return new WaitForFixedUpdate(); }
                owner.inputBank.skill1.PushState(false); yield return new WaitForSeconds(1.2f);
                check(controller.Casts - beforeCasts >= 3 && hits.Count >= 3, hero.Name + ": held native M1 repeats and lands real damage (casts=" + (controller.Casts - beforeCasts) + ", hits=" + hits.Count + ")");
                check(hits.Count > 0 && hits.All(h => h.damageInfo.procCoefficient > 0 && h.damageInfo.procCoefficient <= 1), hero.Name + ": primary damage carries native proc coefficients");
                // If any cast appears in the 0.4 s after release, the stop check fails.
                int stopped = controller.Casts; yield return new WaitForSeconds(.4f);
                check(stopped == controller.Casts, hero.Name + ": releasing M1 stops new casts");

                foreach (SkillSpec skill in hero.Skills)
                {
                    // Every skill starts from released buttons, main states, a cleared controller
                    // and no Empowered or Guard buffs, so one skill's leftovers can't satisfy
                    // another's check.
                    owner.inputBank.skill1.PushState(false); owner.inputBank.skill2.PushState(false); owner.inputBank.skill3.PushState(false); owner.inputBank.skill4.PushState(false); owner.inputBank.moveVector = Vector3.zero;
                    weapon.SetNextStateToMain(); movement.SetNextStateToMain(); controller.Clear(); owner.ClearTimedBuffs(Combat.Empowered); owner.ClearTimedBuffs(Combat.Guard);
                    // Only Pull and Dash get a live enemy motor, since they need the victim to
                    // move; every other mode tests against a stationary target.
                    if (enemy.characterMotor) enemy.characterMotor.enabled = skill.Mode == ActionMode.Pull || skill.Mode == ActionMode.Dash;
                    // Spacing by mode, e.g. Blink with Radius 8 sets 7.9 m so the enemy stays just
                    // inside the radius, Leap uses its Range, the melee-like modes use 2.6 m and
                    // the rest use 6 m.
                    float distance = skill.Mode == ActionMode.Blink ? skill.Radius - .1f : skill.Mode == ActionMode.Leap ? skill.Range : skill.Mode == ActionMode.Melee || skill.Mode == ActionMode.WaveSlash || skill.Mode == ActionMode.Guard || skill.Mode == ActionMode.Flight ? 2.6f : 6f;
                    TeleportHelper.TeleportBody(owner, origin); TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * distance);
                    yield return new WaitForSeconds(.35f); Aim(owner, enemy); hits.Clear();
                    int casts = controller.Casts; float startDistance = Vector3.Distance(owner.corePosition, enemy.corePosition);
                    int initialLayer = owner.gameObject.layer;
                    // Slot 2 skills run on the Body machine; every other slot uses the Weapon
                    // machine.
                    EntityStateMachine machine = skill.Slot == 2 ? movement : weapon;
                    armMotion?.Invoke(skill.Id);
                    // The state is made by reflection from StateType, so each skill state needs a
                    // public parameterless constructor.
                    machine.SetNextState((EntityState)System.Activator.CreateInstance(skill.StateType));
                    // The sampling delay: Blink 0.1 s, Dash 0.2 s, Flight and Leap 0.4 s,
                    // Zone/Meteor/Empower min(0.4, 0.65×0.55) = 0.3575 s, and others min(0.4,
                    // Duration×0.55), e.g. Duration 0.5 gives 0.275 s.
                    float phase = skill.Mode == ActionMode.Blink ? .1f : skill.Mode == ActionMode.Dash ? .2f : skill.Mode == ActionMode.Flight ? .4f : skill.Mode == ActionMode.Leap ? .4f : Mathf.Min(.4f, (skill.Mode == ActionMode.Zone || skill.Mode == ActionMode.Meteor || skill.Mode == ActionMode.Empower ? .65f : skill.Duration) * .55f);
                    yield return new WaitForSeconds(phase);
                    capture("skill-" + skill.Id);
                    check(machine.state.GetType() == skill.StateType, hero.Name + ": active state for " + skill.Name + " (" + machine.state.GetType().Name + ")");
                    // A meteor must have landed nothing by the sampling moment, since the hits
                    // list was cleared before the state was set.
                    if (skill.Mode == ActionMode.Meteor) check(hits.Count == 0, hero.Name + ": " + skill.Name + " visibly telegraphs before impact");
                    if (skill.Mode == ActionMode.Flight)
                    {
                        // Flight must turn gravity off and add exactly one channeled anti-gravity
                        // grant on top of the snapshot.
                        check(!owner.characterMotor.useGravity && owner.characterMotor.gravityParameters.channeledAntiGravityGranterCount == antiGravity + 1, hero.Name + ": " + skill.Name + " grants scoped flight gravity override");
                        // This waits until 94% of Duration has passed since the cast, then forces
                        // the main state so the restore check covers an interruption rather than a
                        // natural finish.
                        yield return new WaitForSeconds(Mathf.Max(0f, skill.Duration * .94f - phase));
                        movement.SetNextStateToMain(); yield return new WaitForSeconds(.15f);
                        check(owner.characterMotor.useGravity == gravity && owner.characterMotor.gravityParameters.channeledAntiGravityGranterCount == antiGravity, hero.Name + ": sampled flight restores gravity on interruption");
                        movement.SetNextState((EntityState)System.Activator.CreateInstance(skill.StateType));
                        // Flight is re-entered, then jump and sideways movement are held to test
                        // that flight climbs while the primary still fires.
                        yield return new WaitForSeconds(.2f); owner.inputBank.moveVector = Vector3.right; owner.inputBank.jump.PushState(true);
                        float before = owner.footPosition.y; int count = controller.Casts; float hold = Time.fixedTime + 1.2f;
                        while (Time.fixedTime < hold) { owner.inputBank.skill1.PushState(true); yield return new WaitForFixedUpdate(); }
                        owner.inputBank.skill1.PushState(false); owner.inputBank.jump.PushState(false); owner.inputBank.moveVector = Vector3.zero;
                        // Requires the feet to rise more than 0.5 m and at least one new primary
                        // cast during the 1.2 s hold.
                        check(owner.footPosition.y > before + .5f && controller.Casts > count, hero.Name + ": flight ascends and permits native primary attacks");
                        movement.SetNextStateToMain(); yield return new WaitForSeconds(.15f);
                        check(owner.characterMotor.useGravity == gravity && owner.characterMotor.gravityParameters.channeledAntiGravityGranterCount == antiGravity, hero.Name + ": interrupted flight restores its gravity grant");
                    }
                    else
                    {
                        // Settle time by mode: Zone Duration+0.65, Meteor and Leap 3 s, Pull 1.5
                        // s, Empower 0.5 s, Bolt/Volley/WaveSlash 2 s, otherwise Duration+0.35.
                        float remaining = skill.Mode == ActionMode.Zone ? skill.Duration + .65f : skill.Mode == ActionMode.Meteor ? 3f : skill.Mode == ActionMode.Leap ? 3f : skill.Mode == ActionMode.Pull ? 1.5f : skill.Mode == ActionMode.Empower ? .5f : skill.Mode == ActionMode.Bolt || skill.Mode == ActionMode.Volley || skill.Mode == ActionMode.WaveSlash ? 2f : skill.Duration + .35f;
                        if (skill.Mode == ActionMode.Pull)
                        {
                            // The closest approach is sampled every fixed step, so a pull that
                            // drags the victim in and then lets it drift back still passes if it
                            // came at least 1 m closer.
                            float nearest = Vector3.Distance(owner.corePosition, enemy.corePosition); float pullUntil = Time.fixedTime + remaining;
                            while (Time.fixedTime < pullUntil) { nearest = Mathf.Min(nearest, Vector3.Distance(owner.corePosition, enemy.corePosition)); yield return new WaitForFixedUpdate(); }
                            check(nearest < startDistance - 1f, hero.Name + ": " + skill.Name + " physically pulls its victim closer (start=" + startDistance.ToString("F2") + "m, nearest=" + nearest.ToString("F2") + "m)");
                        }
                        else yield return new WaitForSeconds(remaining);
                        // Empower is judged by its buff rather than by hits; every other mode must
                        // land at least one direct hit.
                        if (skill.Mode == ActionMode.Empower) check(owner.HasBuff(Combat.Empowered), hero.Name + ": " + skill.Name + " grants its native attack-speed/armor buff");
                        else check(hits.Count > 0, hero.Name + ": " + skill.Name + " deals real direct damage (hits=" + hits.Count + ")");
                        // Since hits was cleared before the cast, this count must equal every
                        // pulse the zone deals, with no extra hits from elsewhere.
                        if (skill.Mode == ActionMode.Zone) check(hits.Count == skill.Count, hero.Name + ": " + skill.Name + " resolves its exact " + skill.Count + " zone pulses");
                        if (skill.Mode == ActionMode.Dash)
                        {
                            // Travel is measured at the feet from origin; with Radius 10 the rush
                            // must cover more than 8 m and hit exactly once.
                            float travel = Vector3.Distance(owner.footPosition, origin);
                            check(hits.Count == 1 && travel > skill.Radius * .8f, hero.Name + ": rush travels through its victim and damages once (hits=" + hits.Count + ", travel=" + travel.ToString("F2") + "m of " + skill.Radius + "m)");
                            check(owner.gameObject.layer == initialLayer, hero.Name + ": completed rush restores native actor collision layer");
                            // Restarts the rush and cuts it off after one fixed step, to confirm
                            // that the collision layer also comes back when the dash is
                            // interrupted.
                            TeleportHelper.TeleportBody(owner, origin); machine.SetNextState((EntityState)System.Activator.CreateInstance(skill.StateType)); yield return new WaitForFixedUpdate();
                            machine.SetNextStateToMain(); yield return new WaitForFixedUpdate();
                            check(owner.gameObject.layer == initialLayer, hero.Name + ": interrupted rush restores native actor collision layer");
                        }
                        // Blink must move the body more than 70% of its Radius from origin.
                        if (skill.Mode == ActionMode.Blink) check(Vector3.Distance(owner.footPosition, origin) > skill.Radius * .7f, hero.Name + ": blink travels its intended distance in an empty lane");
                        if (skill.Mode == ActionMode.Guard) check(!owner.HasBuff(Combat.Guard), hero.Name + ": temporary guard cleans up");
                    }
                    // Every skill, whatever its mode, must raise the controller's cast counter.
                    check(controller.Casts > casts, hero.Name + ": " + skill.Name + " reports an authoritative cast");
                }
                weapon.SetNextStateToMain(); movement.SetNextStateToMain(); controller.Clear(); yield return new WaitForSeconds(.2f);
                // After the reset and a 0.2 s wait, no queued attacks or controller-owned visuals
                // may remain.
                check(controller.PendingAttacks == 0 && controller.ActiveVisuals == 0, hero.Name + ": pending attacks and owned effects clear");

                TeleportHelper.TeleportBody(owner, origin); TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 6f);
                yield return new WaitForSeconds(.25f); Aim(owner, enemy);
                // A 15×6×0.3 m slab on the world layer stands 2 m ahead, between the owner and the
                // enemy at 6 m, so it counts as terrain. SyncTransforms lets physics queries see
                // it at once.
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.name = "PantheonCombatWall"; wall.layer = LayerIndex.world.intVal; wall.transform.position = origin + Vector3.forward * 2f + Vector3.up * 3f; wall.transform.localScale = new Vector3(15f, 6f, .3f); Physics.SyncTransforms(); hits.Clear();
                // The primary state is forced directly, with no input held, so this window covers
                // one cast.
                weapon.SetNextState((EntityState)System.Activator.CreateInstance(hero.Skills[0].StateType)); yield return new WaitForSeconds(2.2f);
                check(hits.Count == 0, hero.Name + ": primary does not damage through solid terrain");
                // Nulling the reference stops finally from destroying the slab a second time.
                UnityEngine.Object.Destroy(wall); wall = null; yield return new WaitForFixedUpdate(); controller.Clear();

                if (hero.Id == HeroId.Asteria)
                {
                    // Rhythm stacks, buff and Empowered are cleared first, so the baseline attack
                    // speed carries no bonus.
                    owner.ClearTimedBuffs(Combat.Empowered); controller.RhythmStacks = 0; owner.SetBuffCount(Combat.Rhythm.buffIndex, 0); owner.RecalculateStats(); float baseline = owner.attackSpeed;
                    for (int i=0;i<5;i++) Combat.Hit(owner, enemy.healthComponent, hero.Skills[0], .1f, Element.Physical, enemy.corePosition, -1f, true);
                    owner.RecalculateStats();
                    // With baseline 1.0, five stacks must give at least 1.24, which leaves slack
                    // under the 25% named in the label.
                    check(controller.RhythmStacks==5 && owner.GetBuffCount(Combat.Rhythm)==5 && owner.attackSpeed >= baseline*1.24f, "Asteria: five direct hits build native Rhythm and25percent attack speed");
                    // No primary hits land during this 4.2 s wait, so the stacks must decay to
                    // zero.
                    yield return new WaitForSeconds(4.2f);
                    check(controller.RhythmStacks==0 && !owner.HasBuff(Combat.Rhythm), "Asteria: Rhythm expires without fresh primary hits");
                }
                if (hero.Id == HeroId.Zariel)
                {
                    // Health is set to 50% of max and the sword counter reset, so the fifth hit's
                    // heal is measurable. The earlier health is written back afterwards.
                    float baseline = owner.healthComponent.health; owner.healthComponent.Networkhealth = owner.maxHealth * .5f; controller.SwordHits = 0;
                    for (int i=0;i<5;i++) Combat.Hit(owner, enemy.healthComponent, hero.Skills[0], .1f, Element.Physical, enemy.corePosition, -1f, true);
                    // 0.529 rather than 0.53 allows a small shortfall below the 3% heal on top of
                    // the 50% start.
                    check(owner.healthComponent.health >= owner.maxHealth * .529f, "Zariel: fifth direct sword hit heals3percent maximum health");
                    owner.healthComponent.Networkhealth = baseline;
                }
                if (hero.Id == HeroId.Tiamat)
                {
                    // Five successive ElementFor calls must yield five distinct elements, so each
                    // call in a row returns a different one of the five.
                    var elements = new HashSet<Element>(); for (int i=0;i<5;i++) elements.Add(controller.ElementFor(hero.Skills[0]));
                    check(elements.SetEquals(new[] { Element.Fire, Element.Lightning, Element.Poison, Element.Acid, Element.Cold }), "Tiamat: Fang cycles all five distinct chromatic elements");
                }
                if (hero.Id == HeroId.RavenQueen)
                {
                    // A separate Merc body on a Commando master is summoned 10 m to the side with
                    // its AI off and preventGameOver set, so the killing blow never touches the
                    // shared enemy.
                    memoryVictimMaster = new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"), position = origin + Vector3.right * 10f, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false, preSpawnSetupCallback = master =>
                    {
                        master.bodyPrefab = BodyCatalog.FindBodyPrefab("MercBody");
                        master.preventGameOver = true;
                        foreach (var ai in master.GetComponents<BaseAI>()) ai.enabled = false;
                    } }.Perform();
                    var target = memoryVictimMaster.GetBody();
                    // All of the victim's state machines are pinned to Idle and its motor
                    // disabled, so it stays where it spawned.
                    foreach (var stateMachine in target.GetComponents<EntityStateMachine>()) { stateMachine.mainStateType = new SerializableEntityStateType(typeof(Idle)); stateMachine.SetNextStateToMain(); }
                    if (target.characterMotor) target.characterMotor.enabled = false;
                    // At 1 health, the 100-damage hit is a guaranteed kill. The memory count is
                    // capped at 8, so the expected value is min(8, before+1).
                    int beforeMemories=controller.Memories; target.healthComponent.Networkhealth = 1;
                    Combat.Hit(owner, target.healthComponent, hero.Skills[0], 100f, Element.Soul, target.corePosition, -1f, true);
                    check(!target.healthComponent.alive && controller.Memories==Mathf.Min(8,beforeMemories+1) && owner.GetBuffCount(Combat.Memory)==controller.Memories, "Raven Queen: a direct kill stores a memory in the native buff counter");
                    // Skills[9] is entered as the special, and memories must already be spent 0.1
                    // s later.
                    weapon.SetNextState((EntityState)System.Activator.CreateInstance(hero.Skills[9].StateType)); yield return new WaitForSeconds(.1f);
                    check(controller.Memories==0 && !owner.HasBuff(Combat.Memory), "Raven Queen: special consumes accumulated memories");
                    weapon.SetNextStateToMain(); controller.Clear();
                    check(enemy && enemy.healthComponent.alive, "Raven Queen: disposable memory fixture preserves shared progression enemy");
                }
            }
            finally
            {
                // This runs when the iterator completes or when an exception leaves the try, so
                // the handler is removed and the body is reset either way.
                GlobalEventManager.onServerDamageDealt -= observe;
                owner.inputBank.skill1.PushState(false); owner.inputBank.skill2.PushState(false); owner.inputBank.skill3.PushState(false); owner.inputBank.skill4.PushState(false); owner.inputBank.jump.PushState(false); owner.inputBank.moveVector = Vector3.zero;
                weapon.SetNextStateToMain(); movement.SetNextStateToMain(); controller.Clear(); owner.ClearTimedBuffs(Combat.Empowered); owner.baseAttackSpeed = oldSpeed; owner.RecalculateStats();
                if (enemy.characterMotor) enemy.characterMotor.enabled = enemyMotor;
                if (wall) UnityEngine.Object.Destroy(wall);
                // The summoned body is destroyed first, then its master through NetworkServer so
                // clients drop it too.
                if (memoryVictimMaster) { memoryVictimMaster.DestroyBody(); NetworkServer.Destroy(memoryVictimMaster.gameObject); }
            }
        }

        /// <summary>
        /// The aim runs from aimOrigin to the enemy's core. The facing is flattened onto the
        /// horizontal plane so the body turns toward the enemy without tilting.
        /// </summary>
        private static void Aim(CharacterBody owner, CharacterBody enemy)
        {
            owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized;
            if (owner.characterDirection) owner.characterDirection.forward = Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized;
        }
    }
}
