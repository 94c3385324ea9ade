/*
 * Ground slam for the utility skill. It plays a sound and the Bash animation, and at blastDelay it
 * fires one time: a sound, an impact effect at the feet and, on the authority, a stunning blast
 * with a 14-unit radius. When gigaBlast is set, as UtilityDash does after landing, the blast also
 * knocks targets upward and a ring of sunder-wave projectiles spreads out from the feet. After
 * duration the authority returns to the main state, and OnExit releases the skill lock taken by
 * Utility.
 */
using EntityStates;
using EntityStates.BrotherMonster;
using RoR2;
using UnityEngine;
using R2API;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2.Projectile;
using static Pantheon.Sounds;

namespace Pantheon
{
    internal class UtilityBlast : BasePanthState
    {
        private float duration = 0.45f;
        private float blastDelay = 0.1f;
        private bool hasFired;
        /// <summary>
        /// Public so the creating state can set it before SetNextState; it defaults to false.
        /// </summary>
        public bool gigaBlast = false;
        private float radius = 14f;
        /// <summary>
        /// Set by the creating state, with damage scaling as damageStat times this value; it
        /// defaults to 0.
        /// </summary>
        public float damageCoefficient;
        private float knockupForce
        {
            get
            {
                // The blast's upward bonus force is 2000 for gigaBlast and nothing otherwise.
                return (gigaBlast ? 2000 : 0);
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            AkSoundEngine.PostEvent(Play_Pantheon_AOE_Cast, gameObject);
            PlayAnimation("FullBody, Override", "Bash", "Utility", duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.fixedAge >= blastDelay && !hasFired)
            {
                // The flag keeps the blast to a single firing after blastDelay.
                hasFired = true;
                Util.PlaySound("Play_moonBrother_phaseJump_land_impact", gameObject);
                Vector3 footPos = characterBody.footPosition;
                EffectManager.SpawnEffect(Prefabs.aoeImpactEffect, new EffectData
                {
                    origin = footPos,
                    scale = 4f
                }, false);

                if (base.isAuthority)
                {
                    BlastAttack blastAttack = new BlastAttack();
                    blastAttack.attacker = base.gameObject;
                    // With UtilityDash's coefficient of 3.2 and a damageStat of 12, the blast
                    // deals 38.4.
                    blastAttack.baseDamage = damageStat * damageCoefficient;
                    blastAttack.baseForce = 0f;
                    blastAttack.bonusForce = Vector3.up * knockupForce; ;
                    blastAttack.crit = RollCrit();
                    blastAttack.damageType = DamageType.Stun1s;
                    // No falloff: every target in the 14-unit radius takes the full damage.
                    blastAttack.falloffModel = BlastAttack.FalloffModel.None;
                    blastAttack.procCoefficient = 1f;
                    blastAttack.radius = radius;
                    blastAttack.position = footPos;
                    blastAttack.attackerFiltering = AttackerFiltering.NeverHitSelf;
                    blastAttack.impactEffect = EffectCatalog.FindEffectIndexFromPrefab(Prefabs.aoeHitEffect);
                    blastAttack.teamIndex = base.teamComponent.teamIndex;
                    blastAttack.damageColorIndex = DamageColorIndex.Sniper;
                    blastAttack.Fire();

                    if (gigaBlast)
                    {
                        // Spreads the waves evenly around a full circle; for example, a count of 8
                        // gives 45° steps.
                        float angleDivisor = 360f / (float)ExitSkyLeap.waveProjectileCount;
                        // Flattens the aim onto the ground plane so the waves spread horizontally.
                        // Aiming straight up or down gives a zero vector, which
                        // QuaternionSafeLookRotation is used to handle.
                        Vector3 forward = Vector3.ProjectOnPlane(base.inputBank.aimDirection, Vector3.up);
                        for (int j = 0; j < ExitSkyLeap.waveProjectileCount; j++)
                        {
                            Vector3 vector = Quaternion.AngleAxis(angleDivisor * (float)j, Vector3.up) * forward;
                            if (base.isAuthority)
                            {
                                FireProjectileInfo fireProjectileInfo = default(FireProjectileInfo);
                                fireProjectileInfo.crit = base.RollCrit();
                                // Each wave deals damage × coefficient ÷ count, so the waves
                                // together add up to one coefficient's worth. For example, 3.2
                                // over 8 waves is 0.4 each.
                                fireProjectileInfo.damage = base.characterBody.damage * (damageCoefficient / ExitSkyLeap.waveProjectileCount);
                                fireProjectileInfo.damageTypeOverride = DamageType.Stun1s;
                                fireProjectileInfo.damageColorIndex = DamageColorIndex.Default;
                                fireProjectileInfo.force = ExitSkyLeap.waveProjectileForce;
                                fireProjectileInfo.owner = base.gameObject;
                                fireProjectileInfo.position = footPos;
                                fireProjectileInfo.procChainMask = default(ProcChainMask);
                                fireProjectileInfo.projectilePrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Brother/BrotherSunderWave.prefab").WaitForCompletion();
                                fireProjectileInfo.rotation = Util.QuaternionSafeLookRotation(vector);
                                fireProjectileInfo.useFuseOverride = false;
                                // Without a speed override, each wave keeps the prefab's own
                                // speed.
                                fireProjectileInfo.useSpeedOverride = false;
                                fireProjectileInfo.target = null;
                                ProjectileManager.instance.FireProjectile(fireProjectileInfo);
                            }
                        }
                    }
                }
            }
            if (base.fixedAge >= duration && base.isAuthority)
            {
                base.outer.SetNextStateToMain();
                return;
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            // Releases the lock that Utility took before dispatching.
            UnlockSkills(0);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
