/*
 * Coroutine that checks the Meltatix M2 dash guard on the server. For each of four Body stances it
 * opens the guard, sends synthetic DamageInfo probes from behind, from the front, under godMode,
 * under two invulnerability buffs, and with BypassBlock. For each probe it checks rejection,
 * Riposte readiness and ProtectiveHits credit. It then fires a real javelin at the side during
 * ShieldCharge to check redirection, and tests Deflection.Eligible against the javelin copy.
 * Health, barrier, shield, motor, godMode and HiddenInvincibility stacks are captured first and
 * restored in finally. A wait of one fixed step plus one frame follows each state change so the
 * change has applied before it is checked.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix
{
    // M2 is a wide proactive guard from every survivor dash: four applicable
    // stances open it and preserve the ordinary hit counter, independently
    // owned cleanup, physical wide-cone block credit, rear bypass, explicit
    // unblockable bypass, no credit under invulnerability/godMode, and
    // native dash projectile redirection.
    internal static class ValidationMeltatixDashGuard
    {
        internal static IEnumerator Run(CharacterBody owner, CharacterBody enemy,
                                        Vector3 origin, System.Action<bool, string> check)
        {
            // First throws if the body has no state machine with that name.
            EntityStateMachine machine = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            EntityStateMachine weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            var shield = owner.GetComponent<ShieldController>();
            var progress = owner.GetComponent<MeltatixProgress>();
            float health = owner.healthComponent.health;
            float barrier = owner.healthComponent.barrier;
            float energy = owner.healthComponent.shield;
            bool motor = owner.characterMotor.enabled;
            bool godMode = owner.healthComponent.godMode;
            // The stack count is kept so finally can re-add exactly that many. The buff is
            // stripped so blocks are tested without invulnerability until the test adds it on
            // purpose.
            int invincible = owner.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility);
            owner.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
            while (owner.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                owner.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            // Disabling the motor keeps teleported positions in place while probes run.
            owner.characterMotor.enabled = false;
            // This javelin copy never flies. Its colliders are disabled, and it serves only as an
            // inflictor whose rotation sets the incoming direction of frontal probes.
            GameObject frontalInflictor = Object.Instantiate(CombatContent.JavelinProjectile);
            foreach (Collider collider in frontalInflictor.GetComponents<Collider>())
                collider.enabled = false;
            // Setting the owner to the enemy makes the copy count as the enemy's projectile.
            frontalInflictor.GetComponent<ProjectileController>().Networkowner = enemy.gameObject;
            try
            {
                float angle = DashGuardTuning.Angle.Value;
                // Probes the cone edge: with an angle of 160 the half-angle is 80, so a direction
                // 79 degrees off forward must be inside and 81 degrees outside.
                check(MeltatixDashGuard.WithinCone(Vector3.forward,
                          Quaternion.Euler(0f, angle * .5f - 1f, 0f) * Vector3.forward, angle)
                        && !MeltatixDashGuard.WithinCone(Vector3.forward,
                          Quaternion.Euler(0f, angle * .5f + 1f, 0f) * Vector3.forward, angle),
                    "M2 dash guard uses advertised finite three-dimensional cone boundary");
                System.Type[] stances = { typeof(ShieldCharge), typeof(RallyStep), typeof(Breach), typeof(Interpose) };
                foreach (System.Type type in stances)
                {
                    machine.SetNextStateToMain();
                    weapon.SetNextState(new Idle());
                    yield return new WaitForFixedUpdate();
                    TeleportHelper.TeleportBody(owner, origin);
                    // The enemy stands 4 units behind while the owner aims forward. Probes whose
                    // inflictor is the enemy body therefore arrive from the rear.
                    TeleportHelper.TeleportBody(enemy, origin + Vector3.back * 4f);
                    owner.inputBank.aimDirection = Vector3.forward;
                    owner.inputBank.moveVector = Vector3.zero;
                    owner.ClearTimedBuffs(CombatContent.RiposteBuff);
                    // Barrier, shield and the Riposte buff are cleared so each stance starts from
                    // the same defensive state.
                    owner.healthComponent.Networkbarrier = 0f;
                    owner.healthComponent.Networkshield = 0f;
                    yield return new WaitForFixedUpdate();
                    yield return null;
                    // Without MeltatixProgress the baseline is 0 and all credit checks are skipped
                    // through !progress.
                    uint before = progress ? progress.ProtectiveHits : 0;

                    // Creates a fresh stance through its parameterless constructor; the stance
                    // should open the guard by itself.
                    machine.SetNextState((EntityState)System.Activator.CreateInstance(type));
                    yield return new WaitForFixedUpdate();
                    yield return null;
                    check(MeltatixDashGuard.Active(owner) && shield.Guarding,
                        "Active M2 " + type.Name + " owns its wide dash guard");
                    check(!shield.RiposteReady && (!progress || progress.ProtectiveHits == before),
                        "M2 " + type.Name + " miss/cast alone grants no Riposte or defensive challenge credit");
                    // With no inflictor override, this probe originates from the enemy body behind
                    // the owner.
                    DamageInfo rear = Probe(enemy, owner, 0u);
                    owner.healthComponent.TakeDamage(rear);
                    check(!rear.rejected && !shield.RiposteReady
                            && (!progress || progress.ProtectiveHits == before),
                        "M2 " + type.Name + " rear attack bypasses guard and earns no Riposte");
                    // EndGuard stands in for the Weapon machine's cleanup. The guard owned by the
                    // dash must stay up, and the generation must not change, because a change
                    // would mean the timing window had reopened.
                    int generation = shield.GuardGeneration;
                    shield.EndGuard();
                    check(shield.Guarding && shield.GuardGeneration == generation,
                        "M2 " + type.Name + " guard survives independent Weapon cleanup without reopening timing window");
                    // Five degrees inside the cone edge: 75 degrees off forward when the angle is
                    // 160. The inflictor is turned to face along the reverse of this direction, so
                    // it points back toward the owner from the front.
                    Vector3 frontalDirection = Quaternion.Euler(0f, angle * .5f - 5f, 0f) * Vector3.forward;
                    frontalInflictor.transform.rotation = Util.QuaternionSafeLookRotation(-frontalDirection);
                    DamageInfo frontal = Probe(enemy, owner, 0u);
                    frontal.inflictor = frontalInflictor;
                    owner.healthComponent.TakeDamage(frontal);
                    // A real frontal block must add exactly one ProtectiveHits over the baseline.
                    check(frontal.rejected && shield.RiposteReady
                            && (!progress || progress.ProtectiveHits == before + 1u),
                        "M2 " + type.Name + " real wide frontal block grants one protective event and optional opening Riposte");

                    // New baseline after the frontal credit. The godMode and buff probes below
                    // must leave it unchanged.
                    uint beforeExcluded = progress ? progress.ProtectiveHits : 0;
                    bool ownerGodMode = owner.healthComponent.godMode;
                    // The previous godMode value is kept and restored in the inner finally, even
                    // if the check throws.
                    owner.healthComponent.godMode = true;
                    try
                    {
                        DamageInfo excluded = Probe(enemy, owner, 0u);
                        excluded.inflictor = frontalInflictor;
                        owner.healthComponent.TakeDamage(excluded);
                        check(excluded.rejected && shield.RiposteReady
                                && (!progress || progress.ProtectiveHits == beforeExcluded),
                            "M2 " + type.Name + " godMode preserves block/Riposte without protective challenge credit");
                    }
                    finally { owner.healthComponent.godMode = ownerGodMode; }
                    // Each status is added for one probe and removed in finally, so a failed probe
                    // does not leave the buff on the owner.
                    foreach (BuffDef excludedStatus in new[]
                        { RoR2Content.Buffs.HiddenInvincibility, RoR2Content.Buffs.Immune })
                    {
                        owner.AddBuff(excludedStatus);
                        try
                        {
                            DamageInfo excluded = Probe(enemy, owner, 0u);
                            excluded.inflictor = frontalInflictor;
                            owner.healthComponent.TakeDamage(excluded);
                            check(excluded.rejected && shield.RiposteReady
                                    && (!progress || progress.ProtectiveHits == beforeExcluded),
                                "M2 " + type.Name + " " + excludedStatus.name +
                                " preserves block/Riposte without protective challenge credit");
                        }
                        finally { owner.RemoveBuff(excludedStatus); }
                    }

                    // The BypassBlock flag goes through Probe, so this probe is identical to the
                    // blocked frontal ones except for that flag.
                    DamageInfo unblockable = Probe(enemy, owner, DamageType.BypassBlock);
                    unblockable.inflictor = frontalInflictor;
                    owner.healthComponent.TakeDamage(unblockable);
                    check(!unblockable.rejected, "M2 " + type.Name + " explicit unblockable damage bypasses wide guard");

                    // Returning the Body machine to its main state ends the stance, and the guard
                    // must disappear within one step and one frame.
                    machine.SetNextStateToMain();
                    yield return new WaitForFixedUpdate();
                    yield return null;
                    check(!MeltatixDashGuard.Active(owner) && !shield.Guarding,
                        "M2 " + type.Name + " interruption/end removes owned guard immediately");
                }

                // The native API starts this shared dash and owns redirection.
                TeleportHelper.TeleportBody(owner, origin);
                owner.inputBank.aimDirection = Vector3.forward;
                machine.SetNextState(new ShieldCharge());
                yield return new WaitForFixedUpdate();
                yield return null;
                // Seventy-five degrees to the side. That is inside the current cone but beyond the
                // 60-degree half-angle of a 120-degree one.
                Vector3 approachDirection = Quaternion.Euler(0f, 75f, 0f) * Vector3.forward;
                // Spawned on the server 3 units from the owner's core, pointed at the owner, with
                // the enemy as owner.
                GameObject projectile = ProjectileManager.instance.FireProjectileImmediateServer(
                    new FireProjectileInfo
                    {
                        projectilePrefab = CombatContent.JavelinProjectile,
                        owner = enemy.gameObject,
                        position = owner.corePosition + approachDirection * 3f,
                        rotation = Util.QuaternionSafeLookRotation(-approachDirection),
                        damage = 10f, force = 0f, crit = false
                    }, null, 0, Time.time);
                if (projectile)
                    projectile.GetComponent<ProjectileSimple>().desiredForwardSpeed = 10f;
                yield return new WaitForSeconds(.08f);
                ProjectileController controller = projectile
                    ? projectile.GetComponent<ProjectileController>() : null;
                // A redirect shows as the owner and team switching to the Meltatix body.
                check(controller && controller.owner == owner.gameObject
                        && controller.teamFilter.teamIndex == owner.teamComponent.teamIndex,
                    "M2 native dash redirects an approaching physical projectile outside the old120degree cone");
                // NetworkServer.Destroy despawns the javelin on clients as well as on the server.
                if (projectile) NetworkServer.Destroy(projectile);

                machine.SetNextStateToMain();
                yield return new WaitForFixedUpdate();
                yield return null;
                check(!MeltatixDashGuard.Active(owner) && !shield.Guarding,
                    "Dash deflection has no lingering protection lease");
                ProjectileController inflictor = frontalInflictor.GetComponent<ProjectileController>();
                // Eligibility is checked on the idle javelin copy. First it is marked as protected
                // from deletion, then it is made unblockable, and each condition on its own must
                // exclude it.
                inflictor.CanBeParried = true;
                inflictor.cannotBeDeleted = true;
                check(!Deflection.Eligible(inflictor),
                    "Dash deflection excludes protected physical projectiles");
                inflictor.cannotBeDeleted = false;
                var damage = frontalInflictor.GetComponent<ProjectileDamage>();
                damage.damageType = DamageType.BypassBlock;
                check(!Deflection.Eligible(inflictor),
                    "Dash deflection excludes explicit unblockable physical projectiles");
            }
            finally
            {
                // Cleanup runs even if a check throws or the coroutine stops early. It removes any
                // leftover MeltatixDashGuard component and puts back the captured owner state.
                Object.Destroy(frontalInflictor);
                machine.SetNextStateToMain();
                var state = owner.GetComponent<MeltatixDashGuard>();
                if (state) Object.Destroy(state);
                owner.ClearTimedBuffs(CombatContent.RiposteBuff);
                // Health is clamped to the current maxHealth, since the captured value may exceed
                // it.
                owner.healthComponent.Networkhealth = Mathf.Min(health, owner.maxHealth);
                owner.healthComponent.Networkbarrier = barrier;
                owner.healthComponent.Networkshield = energy;
                owner.characterMotor.enabled = motor;
                owner.healthComponent.godMode = godMode;
                for (int i = 0; i < invincible; i++)
                    owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
        }

        /// <summary>
        /// Builds a 10-damage hit from attacker to owner at the owner's core. Proc coefficient 0
        /// keeps item procs out of the test, and the inflictor defaults to the attacker body unless
        /// the caller replaces it.
        /// </summary>
        private static DamageInfo Probe(CharacterBody attacker, CharacterBody owner, DamageType type)
            => new()
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                damage = 10f,
                procCoefficient = 0f,
                position = owner.corePosition,
                damageType = type
            };
    }
}
