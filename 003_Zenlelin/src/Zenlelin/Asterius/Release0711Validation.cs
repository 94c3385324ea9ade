/*
 * Runs a scripted validation pass as a coroutine against a live owner body and a hostile enemy,
 * and reports each expectation as a pass flag with a label through the check callback. It first
 * drives a fresh AsteriusRunProgress with hand-picked timestamps, cast IDs and victims to probe
 * the milestone counters. It then puts the real bodies into position and runs FlameSlash,
 * RageBurst and FurnaceRage states, the rage leech path and the furnace aura in order. Last, it
 * round-trips network packets for progress and slash state. Later steps rely on the teleports, the
 * frozen enemy and the cleared Fury that earlier steps set up.
 */
using EntityStates;
using BepInEx.Configuration;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.HudOverlay;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Asterius
{
    public static class Release0711Validation
    {
        /// <summary>
        /// Sets every state machine's main and next state to Idle and disables the motor, so the
        /// enemy stays still at a known distance while the attacks run.
        /// </summary>
        private static void Freeze(CharacterBody body)
        {
            foreach (var machine in body.GetComponents<EntityStateMachine>())
            {
                machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
                machine.SetNextState(new Idle());
            }
            if (body.characterMotor) body.characterMotor.enabled = false;
        }

        /// <summary>
        /// Points the owner's aim from its aimOrigin at the target's core. The body's facing is set
        /// to the same direction flattened onto the horizontal plane.
        /// </summary>
        private static void Aim(CharacterBody owner, CharacterBody target)
        {
            owner.inputBank.aimDirection = (target.corePosition - owner.aimOrigin).normalized;
            if (owner.characterDirection) owner.characterDirection.forward = Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized;
        }

        public static IEnumerator Run(CharacterBody owner, CharacterBody enemy, Vector3 origin, Action<bool, string> check)
        {
            // Every later step needs a server, two living bodies and hostility between them. On
            // failure the failed check is still reported and the coroutine ends.
            bool ready = NetworkServer.active && owner && enemy && owner.healthComponent && owner.healthComponent.alive && enemy.healthComponent && enemy.healthComponent.alive && CombatUtility.Hostile(owner, enemy.healthComponent);
            check(ready, "0711: live authoritative owner and hostile damageable fixture are ready");
            if (!ready) yield break;

            // Starts from zero Fury so the later stack comparison is exact.
            owner.GetComponent<FuryController>().Clear();

            var focused = new AsteriusRunProgress();
            focused.BindLife(owner);
            // Nine hits on the enemy at 0.0 to 1.6s, each 0.2s apart, one short of the ten the
            // final check needs.
            for (int index = 0; index < 9; index++) focused.Primary(enemy.healthComponent, 1, false, index * 0.2f, 0);
            check((focused.Completed & AsteriusMilestone.FlameSlash) == 0, "0711: nine focused strikes remain below Tempered Edge threshold");
            // A hit on the owner's own HealthComponent counts as a different target, so the run is
            // expected to restart at 1.
            focused.Primary(owner.healthComponent, 1, false, 1.9f, 0);
            check(focused.ConsecutiveHits == 1 && (focused.Completed & AsteriusMilestone.FlameSlash) == 0, "0711: changing native target identity resets focused achievement continuity");
            focused.Primary(enemy.healthComponent, 1, false, 2f, 0);
            // The gap from 2.0s to 6.1s is 4.1s, over the four-second limit, so the count is
            // expected to drop back to 1.
            focused.Primary(enemy.healthComponent, 1, false, 6.1f, 0);
            check(focused.ConsecutiveHits == 1, "0711: more than four seconds between focused hits resets Tempered Edge continuity");
            // Eight more hits from 6.3 to 7.7s rebuild a nine-hit run that starts at 6.1s. The hit
            // at 8.0s is the tenth.
            for (int index = 1; index < 9; index++) focused.Primary(enemy.healthComponent, 1, false, 6.1f + index * 0.2f, 0);
            check((focused.Completed & AsteriusMilestone.FlameSlash) == 0, "0711: rebuilt nine-hit sequence does not unlock early");
            focused.Primary(enemy.healthComponent, 1, false, 8f, 0);
            check((focused.Completed & AsteriusMilestone.FlameSlash) != 0, "0711: tenth continuous focused strike earns Tempered Edge");

            var recastCorpses = new GameObject[3];
            var recastVictims = new HealthComponent[3];
            try
            {
                // Three inactive placeholder bodies give distinct HealthComponent identities as
                // aura victims. Components added while inactive do not get Awake until the object
                // is activated.
                for (int index = 0; index < 3; index++)
                {
                    recastCorpses[index] = new GameObject("Asterius0711NativeVictimIdentity" + index);
                    recastCorpses[index].SetActive(false);
                    recastCorpses[index].AddComponent<CharacterBody>();
                    recastVictims[index] = recastCorpses[index].GetComponent<HealthComponent>() ?? recastCorpses[index].AddComponent<HealthComponent>();
                }
                focused.BeginAura(owner, 71, 20f);
                // Cast 71 starts at 20s. Victim 0 is killed twice and victim 1 is killed under
                // cast 72, so only one kill should count.
                focused.AuraKill(owner, 71, recastVictims[0], 20.1f);
                focused.AuraKill(owner, 71, recastVictims[0], 20.2f);
                focused.AuraKill(owner, 72, recastVictims[1], 20.3f);
                check(focused.FurnaceKills == 1 && (focused.Completed & AsteriusMilestone.RageBurst) == 0, "0711: duplicate aura victims and mismatched cast IDs cannot advance First Embers");
                focused.AuraKill(owner, 71, recastVictims[1], 20.4f);
                check(focused.FurnaceKills == 2 && (focused.Completed & AsteriusMilestone.RageBurst) == 0, "0711: two distinct furnace kills remain below First Embers threshold");
                // Recasting as 72 is expected to reset the kill count, and a kill reported under
                // the old cast 71 must not count.
                focused.BeginAura(owner, 72, 21f);
                focused.AuraKill(owner, 71, recastVictims[2], 21.1f);
                check(focused.FurnaceKills == 0 && (focused.Completed & AsteriusMilestone.RageBurst) == 0, "0711: recasting clears the two-kill window and rejects the previous cast");
                // Victims 0, 1 and 2 at 21.2, 21.3 and 21.4s, all under cast 72, give three
                // distinct kills.
                for (int index = 0; index < 3; index++) focused.AuraKill(owner, 72, recastVictims[index], 21.2f + index * 0.1f);
                check((focused.Completed & AsteriusMilestone.RageBurst) != 0, "0711: three distinct same-cast furnace kills earn First Embers");
            }
            finally
            {
                // The placeholders are destroyed even if a step above throws.
                foreach (var corpse in recastCorpses) if (corpse) UnityEngine.Object.Destroy(corpse);
            }

            // Rush is called with victim counts of 0, 2 and 3. Only the three-victim call should
            // complete the milestone.
            focused.Rush(0);
            focused.Rush(2);
            check((focused.Completed & AsteriusMilestone.FurnaceRage) == 0, "0711: missed rush and two-victim rush cannot earn Into the Fray");
            focused.Rush(3);
            check((focused.Completed & AsteriusMilestone.FurnaceRage) != 0, "0711: three distinct victims in one completed rush earn Into the Fray");

            // First throws if the body has no machine named "Weapon".
            var weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            var fury = owner.GetComponent<FuryController>();
            TeleportHelper.TeleportBody(owner, origin);
            // Enemy is placed 12m ahead, matching the slash reach under test. The aim is taken
            // only after the short wait, so it uses the new positions.
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 12f);
            Freeze(enemy);
            yield return new WaitForSeconds(0.2f);
            Aim(owner, enemy);

            int before = fury.Stacks;
            var slash = new FlameSlash();
            weapon.SetNextState(slash);
            yield return new WaitForSeconds(1f);
            // Exactly one enemy hit and exactly one added Fury stack are expected, even though the
            // slash may overlap several hurtboxes.
            check(slash.EnemiesHit == 1 && fury.Stacks == before + 1, "0711: travelling flame slash reaches 12m, deduplicates hurtboxes and grants one Fury");

            // The enemy's champion flag is forced on for the burst and then put back.
            bool champion = enemy.isChampion;
            enemy.isChampion = true;
            var burst = new RageBurst();
            weapon.SetNextState(burst);
            yield return new WaitForSeconds(0.65f);
            check(burst.EnemiesHit == 1, "0711: 15m rage burst includes champion targets");
            enemy.isChampion = champion;

            var body = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            // Fury is cleared and stats are recalculated so the baseline attack speed and armor
            // exclude any earlier buffs.
            fury.Clear();
            owner.RecalculateStats();
            float speed = owner.attackSpeed, armor = owner.armor;
            body.SetNextState(new FurnaceRage());
            yield return new WaitForSeconds(0.1f);
            owner.RecalculateStats();
            // With baseAttackSpeed 1, the attack speed must rise by 0.4 and the armor by 60, each
            // within 0.02.
            check(owner.HasBuff(CombatContent.RageBuff)
                && Mathf.Abs(owner.attackSpeed - speed - 0.4f * owner.baseAttackSpeed) < 0.02f
                && Mathf.Abs(owner.armor - armor - 60) < 0.02f,
                "0711: rage grants native 40percent attack speed and 60 armor");

            // Health is set to half so a heal is visible instead of being capped at max.
            owner.healthComponent.Networkhealth = owner.maxHealth * 0.5f;
            float damaged = owner.healthComponent.health;
            CombatUtility.Deal(owner, enemy.healthComponent, 1, 1, enemy.corePosition, Vector3.zero, null, true);
            check(owner.healthComponent.health > damaged, "0711: server direct skill damage heals during rage");
            damaged = owner.healthComponent.health;
            CombatUtility.Deal(owner, enemy.healthComponent, 1, 0.2f, enemy.corePosition, Vector3.zero, null, false);
            check(Mathf.Abs(owner.healthComponent.health - damaged) < 0.001f, "0711: furnace and secondary burst path cannot leech");
            // Deal is expected to return false when the owner targets itself.
            check(!CombatUtility.Deal(owner, owner.healthComponent, 1, 1, owner.corePosition, Vector3.zero, null, true), "0711: self damage cannot leech");
            int burnTicks = 0;
            // Counts only burn DoT damage from the owner to this enemy. It is unsubscribed after
            // the aura runs so it does not count later damage.
            Action<DamageReport> observeBurn = report =>
            {
                if (report.attackerBody == owner && report.victimBody == enemy && report.damageInfo.dotIndex == DotController.DotIndex.Burn) burnTicks++;
            };
            GlobalEventManager.onServerDamageDealt += observeBurn;
            var aura = owner.GetComponent<AuraController>();
            aura.Begin(false);
            check(aura.Radius == 15, "0711: Heart of Furnace radius expanded to 15m");
            yield return new WaitForSeconds(0.85f);
            // Enemy at 12m is inside the 15m radius. The 0.85s wait should give at least three
            // pulses.
            check(aura.Pulses >= 3 && aura.TotalHits >= 3, "0711: furnace damages a 12m target each interval");
            aura.Clear();
            GlobalEventManager.onServerDamageDealt -= observeBurn;
            check(burnTicks > 0 && burnTicks <= 8, "0711: native burn ticks remain bounded for one attacker/victim (ticks=" + burnTicks + ")");

            // Removes the rage buff, Fury and the forced states so the bodies leave in a neutral
            // state.
            owner.ClearTimedBuffs(CombatContent.RageBuff);
            owner.RecalculateStats();
            fury.Clear();
            body.SetNextStateToMain();
            weapon.SetNextStateToMain();

            var progressPacket = new NetworkWriter();
            // 2047 has its low eleven bits set. Eight more uints, 0 through 7, follow it in the
            // packet.
            progressPacket.Write(2047u);
            for (uint count = 0; count < 8; count++) progressPacket.Write(count);
            // The probe stays inactive. It gets a NetworkIdentity before the AsteriusProgress
            // component.
            var probe = new GameObject("Asterius0711PacketProbe");
            probe.SetActive(false);
            probe.AddComponent<NetworkIdentity>();
            var sync = probe.AddComponent<AsteriusProgress>();
            sync.OnDeserialize(new NetworkReader(progressPacket.ToArray()), false);
            check(sync.CompletedMask == 2047u, "0711: remote progress packet preserves all eleven achievement bits");
            UnityEngine.Object.Destroy(probe);

            ((ISkillState)slash).activatorSkillSlot = owner.skillLocator.primary;
            // The slash is serialized after its activator slot is set just above, so the roundtrip
            // can be checked to keep the slot.
            var packet = new NetworkWriter();
            slash.OnSerialize(packet);
            // The copy gets the same outer machine before it reads the packet.
            var restored = new FlameSlash { outer = weapon };
            restored.OnDeserialize(new NetworkReader(packet.ToArray()));
            check(Vector3.Distance(restored.LaunchOrigin, slash.LaunchOrigin) < 0.001f
                && Vector3.Distance(restored.LaunchDirection, slash.LaunchDirection) < 0.001f
                && restored.LaunchDirection.sqrMagnitude > 0.99f
                && ((ISkillState)restored).activatorSkillSlot == owner.skillLocator.primary,
                "0711: live flame slash state packet roundtrips nonzero origin and unit direction");

            // The enemy is moved to 2.5m ahead and re-aimed, leaving a close-range setup when the
            // coroutine ends.
            TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * 2.5f);
            Aim(owner, enemy);
        }
    }
}
