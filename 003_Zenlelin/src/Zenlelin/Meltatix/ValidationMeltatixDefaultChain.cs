/*
 * Coroutine that checks the three-step Meltatix M1 chain, which is two sword hits and then a
 * spear. It tests the presentation codec, then six activations at each of three attack speeds,
 * then a spear at range, an interrupted spear, and missed swings. A server damage handler records
 * direct hits from owner to enemy into hits, which is cleared before each SwordSwing is started on
 * the Weapon machine. Attack speed, crit, motors, enemy invincibility, foot positions and the
 * chain phase are captured first and restored in finally. The phase is rebuilt there by releasing
 * every phase below the original one.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix
{
    // Three discrete default activations retain fixed 0/0/100 probabilities
    // across ordinary independent states and one exact native release.
    internal static class ValidationMeltatixDefaultChain
    {
        internal static IEnumerator Run(CharacterBody owner, CharacterBody enemy,
                                        Vector3 origin, System.Action<bool, string> check)
        {
            var hits = new List<Hit>();
            // Records only hits from owner to enemy that dealt damage and were not DoT ticks.
            // Projectile is true when the inflictor carries a ProjectileController.
            var observe = new System.Action<DamageReport>(report =>
            {
                if (report.attackerBody == owner && report.victimBody == enemy
                        && report.damageDealt > 0f && report.damageInfo.dotIndex == DotController.DotIndex.None)
                    hits.Add(new Hit
                    {
                        Damage = report.damageInfo.damage,
                        Proc = report.damageInfo.procCoefficient,
                        Projectile = report.damageInfo.inflictor
                                     && report.damageInfo.inflictor.GetComponent<ProjectileController>()
                    });
            });
            var chain = MeltatixDefaultChain.For(owner);
            int originalPhase = chain.Phase;
            // baseCrit is zeroed below so each hit can be compared directly with owner.damage
            // times SwordDamage.
            float attack = owner.baseAttackSpeed, crit = owner.baseCrit;
            bool motor = owner.characterMotor.enabled;
            bool enemyMotor = enemy.characterMotor && enemy.characterMotor.enabled;
            int enemyInvincibility = enemy.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility);
            Vector3 ownerFoot = owner.footPosition;
            Vector3 enemyFoot = enemy.footPosition;
            EntityStateMachine weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            EntityStateMachine bodyMachine = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            GlobalEventManager.onServerDamageDealt += observe;
            try
            {
                // A snapshot with duration .65, elapsed .4 and the release flag set must be
                // accepted and decode back to age .4 with release true.
                check(SwordSwing.ValidatePresentationSnapshot(.65f, .4f, true, out float decodedAge, out bool decodedRelease)
                        && Mathf.Abs(decodedAge - .4f) < .0001f && decodedRelease,
                    "Meltatix default presentation snapshot retains an already released live spear");
                // Negative, NaN, infinite and longer-than-duration elapsed values must be
                // rejected, and the outputs must be zeroed.
                foreach (float invalid in new[] { -1f, float.NaN, float.PositiveInfinity, 100f })
                    check(!SwordSwing.ValidatePresentationSnapshot(.65f, invalid, true,
                            out decodedAge, out decodedRelease)
                            && decodedAge == 0f && !decodedRelease,
                        "Meltatix default presentation codec rejects invalid elapsed " + invalid);
                // At .001 seconds the contact window has not been reached, so a set release flag
                // is invalid.
                check(!SwordSwing.ValidatePresentationSnapshot(.65f, .001f, true,
                        out decodedAge, out decodedRelease),
                    "Meltatix default presentation codec rejects a release flag before its contact window");
                // Releasing skill1 and idling both sides keeps only the swings started by this
                // test active.
                owner.inputBank.skill1.PushState(false);
                owner.inputBank.moveVector = Vector3.zero;
                bodyMachine.SetNextState(new Idle());
                foreach (EntityStateMachine enemyMachine in enemy.GetComponents<EntityStateMachine>())
                    enemyMachine.SetNextState(new Idle());

                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
                enemy.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
                while (enemy.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                    enemy.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                if (enemy.characterMotor) enemy.characterMotor.enabled = false;
                owner.characterMotor.enabled = false;
                owner.ClearTimedBuffs(CombatContent.RiposteBuff);
                owner.GetComponent<ShieldController>().EndGuard();
                owner.baseCrit = 0f;

                // Speeds of 1, 20 and 1000 test cadence from normal speed up to extreme speed. The
                // chain is reset for each speed.
                foreach (float speed in new[] { 1f, 20f, 1000f })
                {
                    chain.ResetChain();
                    owner.baseAttackSpeed = speed;
                    owner.RecalculateStats();
                    TeleportHelper.TeleportBody(owner, origin);
                    TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 1.5f);
                    yield return new WaitForFixedUpdate();
                    owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized;
                    owner.characterDirection.forward = Vector3.forward;

                    // Six activations make two full chains, so the expected phase runs 0, 1, 2, 0,
                    // 1, 2.
                    for (int activation = 0; activation < 6; activation++)
                    {
                        int expectedPhase = activation % 3;
                        hits.Clear();
                        var state = new SwordSwing();
                        weapon.SetNextState(state);
                        // The wait is one swing duration, SwordInterval divided by attackSpeed,
                        // plus .2 seconds. At speed 1000 almost all of that wait is the margin.
                        yield return new WaitForSeconds(
                            CombatTuning.SwordInterval.Value / owner.attackSpeed + .2f);
                        check(state.ChainIndex == expectedPhase
                                && state.IsSpear == (expectedPhase == 2)
                                && state.Fired
                                && Mathf.Abs(state.Duration
                                              - CombatTuning.SwordInterval.Value / owner.attackSpeed)
                                   < .0001f,
                            "Meltatix default M1 speed " + speed + " activation " + activation +
                            " preserves cadence and released phase " + expectedPhase);
                        // Exactly one hit is expected. Only phase 2 may be a projectile, proc must
                        // be 1, and damage must match the configured multiplier. The long message
                        // includes contact-sampling diagnostics for when it fails.
                        check(hits.Count == 1
                                && hits[0].Projectile == (expectedPhase == 2)
                                && hits[0].Proc == 1f
                                && Mathf.Abs(hits[0].Damage - owner.damage * CombatTuning.SwordDamage.Value)
                                    < .01f,
                            "Meltatix default M1 speed " + speed + " activation " + activation +
                            " emits exactly one configured full-proc " +
                            (expectedPhase == 2 ? "spear" : "sword hit") +
                            " (hits=" + hits.Count + ", contactSamples=" + state.ContactSamples +
                            ", sampled=" + state.FirstContactSample + ".." +
                            state.LastContactSample + ", aimPitch=" + state.AimPitch + ")");
                    }

                    // After six activations the phase has wrapped back to 0.
                    check(chain.Phase == 0,
                        "Meltatix default M1 wraps after two complete three-activation chains at speed " + speed);
                }

                owner.baseAttackSpeed = 1f;
                owner.RecalculateStats();
                chain.ResetChain();
                // Releasing phases 0 and 1 by hand moves the chain to phase 2 without swinging, so
                // the next SwordSwing is the spear.
                chain.Release(0);
                chain.Release(1);
                // Twelve units puts the enemy beyond melee reach, so only the spear can hit.
                TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 12f);
                owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized;
                hits.Clear();
                var ranged = new SwordSwing();
                weapon.SetNextState(ranged);
                // At speed 1, 60 percent of the interval leaves the spear still live when it is
                // serialized.
                yield return new WaitForSeconds(CombatTuning.SwordInterval.Value * .6f);
                var writer = new NetworkWriter();
                ranged.OnSerialize(writer);
                var sr = new NetworkReader(writer.ToArray());
                // Skips the four leading fields that OnSerialize writes before the phase byte,
                // spear flag and timer read next.
                sr.ReadSByte(); sr.ReadInt32(); sr.ReadBoolean(); sr.ReadSingle();
                int decodedPhase = sr.ReadByte();
                bool decodedSpear = sr.ReadBoolean();
                float decodedTimer = sr.ReadSingle();
                bool serialized = decodedPhase == 2 && decodedSpear
                    && SwordSwing.ValidatePresentationSnapshot(ranged.Duration, decodedTimer, decodedSpear,
                        out decodedAge, out decodedRelease);
                // The decoded age must be at least 18 percent of the swing duration, together with
                // the release flag.
                check(serialized && decodedRelease && decodedAge >= ranged.Duration * .18f,
                    "Meltatix default live native state serialization carries the released phase and bounded elapsed age");
                // The remaining 40 percent of the interval plus .3 seconds gives the spear time to
                // reach the enemy.
                yield return new WaitForSeconds(CombatTuning.SwordInterval.Value * .4f + .3f);
                check(hits.Count == 1 && hits[0].Projectile && ranged.IsSpear,
                    "Meltatix default third activation reaches a target beyond melee range with exactly one native spear");

                chain.ResetChain();
                chain.Release(0);
                chain.Release(1);
                hits.Clear();
                var cancelled = new SwordSwing();
                // Replaced by Idle after a single fixed step, before release, so the spear never
                // fires.
                weapon.SetNextState(cancelled);
                yield return new WaitForFixedUpdate();
                weapon.SetNextState(new Idle());
                yield return new WaitForSeconds(CombatTuning.SwordInterval.Value + .3f);
                // The interruption must leave the chain at phase 2 with no damage recorded.
                check(!cancelled.Fired && chain.Phase == 2 && hits.Count == 0,
                    "Meltatix default pre-release spear interruption preserves the third phase and creates no projectile damage");

                chain.ResetChain();
                hits.Clear();
                // Aiming right while the enemy is ahead makes every swing miss. Three misses must
                // still advance the chain through 0, 1 and 2 and wrap it to 0.
                owner.inputBank.aimDirection = Vector3.right; // missed releases consume timing too
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    weapon.SetNextState(new SwordSwing());
                    yield return new WaitForSeconds(CombatTuning.SwordInterval.Value + .2f);
                }
                check(chain.Phase == 0 && hits.Count == 0,
                    "Meltatix default missed releases still advance two swords and a spear without phantom target hits");
            }
            finally
            {
                GlobalEventManager.onServerDamageDealt -= observe;
                weapon.SetNextStateToMain();
                bodyMachine.SetNextStateToMain();
                owner.baseAttackSpeed = attack;
                owner.baseCrit = crit;
                owner.RecalculateStats();
                owner.characterMotor.enabled = motor;
                if (enemy.characterMotor) enemy.characterMotor.enabled = enemyMotor;
                while (enemy.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) < enemyInvincibility)
                    enemy.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                foreach (EntityStateMachine m in enemy.GetComponents<EntityStateMachine>())
                    m.SetNextStateToMain();
                TeleportHelper.TeleportBody(owner, ownerFoot);
                TeleportHelper.TeleportBody(enemy, enemyFoot);
                chain.ResetChain();
                // Releasing phases 0 up to originalPhase minus one restores the phase the chain
                // had before the test; for example, an original phase of 2 calls Release(0) and
                // Release(1).
                for (int released = 0; released < originalPhase; released++) chain.Release(released);
            }
        }

        /// <summary>
        /// One recorded hit from owner to enemy: its damage, its proc coefficient, and whether a
        /// projectile dealt it.
        /// </summary>
        private sealed class Hit
        {
            internal float Damage;
            internal float Proc;
            internal bool Projectile;
        }
    }
}
