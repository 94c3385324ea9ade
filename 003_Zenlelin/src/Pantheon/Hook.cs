/*
 * Installs two game hooks. One slows a body that has the shield buff. The other rejects hits from
 * an attacker that land in front of or above a shielded body, and pushes victims of the mod's
 * knockback damage types along the attacker's facing, scaled by the attacker's mass.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace Pantheon
{
    internal class Hook
    {
        internal static void Hooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
        }

        private static void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (sender.HasBuff(Prefabs.shield))
            {
                // Adds 0.8 to the movement-speed reduction term for as long as the shield buff is
                // on the body.
                args.moveSpeedReductionMultAdd += 0.8f;
            }
        }

        private static void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (damageInfo.attacker)
            {
                if (self.body && self.body.HasBuff(Prefabs.shield))
                {
                    if (!((damageInfo.damageType.damageType & DamageType.BypassBlock) == DamageType.BypassBlock))
                    {
                        Vector3 forward = self.body.characterDirection.forward;
                        // A dot product below zero means the hit point lies on the side the body
                        // faces. blocked2 likewise means the hit point is above the body's core,
                        // so both front hits and overhead hits are stopped.
                        bool blocked = Vector3.Dot(self.body.corePosition - damageInfo.position, forward) < 0f;
                        bool blocked2 = Vector3.Dot(self.body.corePosition - damageInfo.position, Vector3.up) < 0f;

                        if (blocked || blocked2)
                        {
                            EffectManager.SpawnEffect(Prefabs.shieldBlockEffect, new EffectData
                            {
                                origin = damageInfo.position,
                            }, true);
                            damageInfo.rejected = true;
                        }
                    }
                }

                var attacker_direction = damageInfo.attacker.GetComponent<CharacterDirection>();
                var rigidbody_motor = damageInfo.attacker.GetComponent<RigidbodyMotor>();
                var character_motor_rigidbody = damageInfo.attacker.GetComponent<CharacterMotor>();
                // This fallback mass is used when the attacker has neither motor. With 100, the
                // force is 800 for knockback and 1800 for midKnockback.
                float mass = 100f;

                if (rigidbody_motor)
                {
                    mass = rigidbody_motor.mass;
                }
                else if (character_motor_rigidbody)
                {
                    mass = character_motor_rigidbody.mass;
                }

                // The direction is negated here and again by the minus sign in each force, so the
                // push points along the attacker's forward direction.
                var dir = attacker_direction ? -attacker_direction.forward : -damageInfo.attacker.transform.forward;

                if (DamageAPI.HasModdedDamageType(damageInfo, Prefabs.knockback))
                {
                    self.TakeDamageForce(new DamageInfo()
                    {
                        attacker = damageInfo.attacker,
                        force = dir * -(8f * mass),
                        position = self.transform.position
                    }, true, false);
                }

                // This check does not exclude the one above, so a hit with both types gets both
                // pushes. Knockback runs whether or not the hit was blocked.
                if (DamageAPI.HasModdedDamageType(damageInfo, Prefabs.midKnockback))
                {
                    self.TakeDamageForce(new DamageInfo()
                    {
                        attacker = damageInfo.attacker,
                        force = dir * -(18f * mass),
                        position = self.transform.position
                    }, true, false);
                }
            }
            // Reached for every hit, including hits with no attacker and hits marked rejected
            // above.
            orig(self, damageInfo);
        }
    }
}
