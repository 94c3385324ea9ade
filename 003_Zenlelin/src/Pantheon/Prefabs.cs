/*
 * One-time setup that fills the static prefab, buff and damage-type fields that the skill states
 * read. Each asset is either cloned from a base-game asset loaded through Addressables or loaded
 * from the mod's bundle, then adjusted and registered with the content or effect catalogs.
 * CreatePrefabs must run before any state uses these fields, and its order matters: ultGhost and
 * spearHitEffect are built before ultProjectile and spearProjectile, which refer to them.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using On;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Networking;
using RoR2.Skills;
using HG;
using Unity;

namespace Pantheon
{
    class Prefabs
    {
        /// <summary>
        /// Reserved in CreatePrefabs; SingleHit adds knockback to its attack.
        /// </summary>
        internal static DamageAPI.ModdedDamageType knockback;
        internal static DamageAPI.ModdedDamageType midKnockback;
        internal static GameObject spearProjectile;
        internal static GameObject ultIndicator;
        internal static GameObject ultProjectile;
        internal static GameObject autoHitEffect;
        internal static GameObject multiHitEffect;
        internal static GameObject spearHitEffect;
        internal static GameObject shieldHitEffect;
        internal static GameObject shieldBlockEffect;
        internal static GameObject aoeHitEffect;
        internal static GameObject aoeImpactEffect;
        internal static GameObject kickHitEffect;
        internal static GameObject ultImpactEffect;
        internal static GameObject jumpExplosionEffect;
        internal static GameObject thrustVFX;
        internal static GameObject thrustVFXSimple;
        internal static GameObject shieldSwipeVFX;
        internal static GameObject kickVFX;
        internal static BuffDef shield;

        internal static void CreatePrefabs()
        {
            // A single non-stacking buff, hidden from the buff display. MultiHit adds it on the
            // server for its stance and removes it on exit.
            shield = ScriptableObject.CreateInstance<BuffDef>();
            shield.canStack = false;
            shield.isHidden = true;
            ContentAddition.AddBuffDef(shield);

            knockback = DamageAPI.ReserveDamageType();
            midKnockback = DamageAPI.ReserveDamageType();

            // The last argument set to false keeps this clone out of network registration, so the
            // indicator stays a local visual.
            ultIndicator = PrefabAPI.InstantiateClone(Assets.MainAssetBundle.LoadAsset<GameObject>("ultIndicator"), "PantheonUltIndicator", false);
            // Replaces the material of the first Renderer found in the clone's children.
            ultIndicator.GetComponentInChildren<Renderer>().material = Addressables.LoadAssetAsync<Material>("RoR2/Base/moon2/matRescueshipAreaIndicator.mat").WaitForCompletion();

            // The Gravekeeper hook ghost is reused as the ult's ghost: its WinchHead mesh and
            // trail are destroyed and the bundle's ultSpear model is parented under the ghost's
            // root.
            GameObject ultGhost = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Gravekeeper/GravekeeperHookGhost.prefab").WaitForCompletion(), "PantheonSpearProjectileGhost", true);
            ultGhost.AddComponent<NetworkIdentity>();
            Transform head = ultGhost.transform.Find("WinchHead");
            GameObject.Destroy(head.Find("WinchMesh").gameObject);
            GameObject.Destroy(head.Find("Trail").gameObject);
            GameObject.Instantiate<GameObject>(Assets.MainAssetBundle.LoadAsset<GameObject>("ultSpear"), ultGhost.transform);
            ObjectScaleCurve curve = ultGhost.AddComponent<ObjectScaleCurve>();
            curve.useOverallCurveOnly = true;
            // The ghost's scale goes linearly from 0.66 to 1 over 0.2 s; halfway, at 0.1 s, it is
            // about 0.83 of full size.
            curve.overallCurve = AnimationCurve.Linear(0f, 0.66f, 1f, 1f);
            curve.timeMax = 0.2f;

            kickHitEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/OmniImpactVFXLoader.prefab").WaitForCompletion(), "PantheonKickHitEffect", true);
            // Each hit effect is registered together with the name of the sound event it plays.
            Utils.RegisterEffect(kickHitEffect, 1f, "Play_Pantheon_Kick_Hit");

            autoHitEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFX.prefab").WaitForCompletion(), "PantheonAutoHitEffect", true);
            Utils.RegisterEffect(autoHitEffect, 1f, "Play_Pantheon_Auto_Hit");

            // multiHitEffect and shieldHitEffect are separate clones of the same impact VFX with
            // the same sound; they differ only in their registered names.
            multiHitEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFX.prefab").WaitForCompletion(), "PantheonMultiHitEffect", true);
            Utils.RegisterEffect(multiHitEffect, 1f, "Play_Pantheon_Shield_Hit");

            spearHitEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFXLarge.prefab").WaitForCompletion(), "PantheonSpearHitEffect", true);
            Utils.RegisterEffect(spearHitEffect, 1f, "Play_Pantheon_Spear_Hit");

            shieldHitEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFX.prefab").WaitForCompletion(), "PantheonShieldHitEffect", true);
            Utils.RegisterEffect(shieldHitEffect, 1f, "Play_Pantheon_Shield_Hit");

            shieldBlockEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/DamageRejected.prefab").WaitForCompletion(), "PantheonBlockEffect", true);
            Utils.RegisterEffect(shieldBlockEffect, 1f, "Play_Pantheon_Shield_Block");

            aoeHitEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Parent/ParentBodyEnergyEffect.prefab").WaitForCompletion(), "PantheonAOEHitEffect", true);
            Utils.RegisterEffect(aoeHitEffect, 1f, "Play_Pantheon_AOE_Hit");

            aoeImpactEffect = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Parent/ParentSlamEffect.prefab").WaitForCompletion(), "PantheonSlamEffect", true);

            // Passing true includes inactive children. Hierarchy scaling makes the particles
            // follow transform scale, which the resized radial flames rely on.
            foreach (ParticleSystem part in aoeImpactEffect.GetComponentsInChildren<ParticleSystem>(true))
            {
                part.scalingMode = ParticleSystemScalingMode.Hierarchy;

                if (part.name == "Flames, Radial")
                {
                    // The radial flames are moved 8 units along local x, scaled 2.5 times and
                    // capped at one particle.
                    part.transform.localPosition = new Vector3(8f, -0.7f, 0);
                    part.transform.localScale = Vector3.one * 2.5f;

                    part.maxParticles = 1;
                }
            }

            Utils.RegisterEffect(aoeImpactEffect, 1f, "");

            // Built from the Gravekeeper hook projectile: its single-target impact is removed and
            // replaced by a ProjectileHitCallback and an overlap attack, and its ghost is set to
            // the modified hook ghost.
            ultProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Gravekeeper/GravekeeperHookProjectileSimple.prefab").WaitForCompletion(), "PantheonUltSpearProjectile", true);
            ObjectScaleCurve projCurve = ultProjectile.AddComponent<ObjectScaleCurve>();
            projCurve.useOverallCurveOnly = true;
            // Unlike the ghost, which starts at 0.66, the projectile grows from zero scale to full
            // scale over 0.2 s.
            projCurve.overallCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            projCurve.timeMax = 0.2f;
            GameObject.Destroy(ultProjectile.GetComponent<ProjectileSingleTargetImpact>());
            ultProjectile.AddComponent<ProjectileHitCallback>();
            ultProjectile.GetComponent<ProjectileController>().ghostPrefab = ultGhost;
            // The projectile lives for up to 99 seconds.
            ultProjectile.GetComponent<ProjectileSimple>().lifetime = 99f;

            CapsuleCollider col = ultProjectile.GetComponent<CapsuleCollider>();
            col.center = new Vector3(0, 0, -1);
            col.radius = 1.6f;
            col.height = 4.3f;
            // Direction 2 aligns the capsule with the local Z axis; the capsule has a height of
            // 4.3 and a radius of 1.6, and it is centered one unit back from the origin.
            col.direction = 2;

            // Set so the projectile does not stick to characters it touches.
            ultProjectile.GetComponent<ProjectileStickOnImpact>().ignoreCharacters = true;

            Utils.CreateHitbox("Spear", ultProjectile.transform, new Vector3(6, 6, 12));

            // The overlap attack fires 60 times a second at the projectile's full damage, and its
            // force vector points back along the negative Z axis with magnitude 2500.
            ProjectileOverlapAttack overlap = ultProjectile.AddComponent<ProjectileOverlapAttack>();
            overlap.damageCoefficient = 1f;
            overlap.impactEffect = spearHitEffect;
            overlap.forceVector = Vector3.back * 2500f;
            overlap.fireFrequency = 60f;

            ContentAddition.AddProjectile(ultProjectile);

            // ghost1 is the bundle asset itself rather than a clone, so the ghost controller is
            // added to the loaded asset.
            GameObject ghost1 = Assets.MainAssetBundle.LoadAsset<GameObject>("spear");
            ghost1.AddComponent<ProjectileGhostController>();

            // Built from Commando's FMJ projectile with gravity turned on; it keeps that
            // projectile's own overlap attack and only changes the attack's impact effect.
            spearProjectile = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/FMJRamping.prefab").WaitForCompletion(), "PantheonSpearProjectile", true);
            spearProjectile.GetComponent<Rigidbody>().useGravity = true;
            spearProjectile.GetComponent<ProjectileController>().ghostPrefab = ghost1;
            ProjectileOverlapAttack attack = spearProjectile.GetComponent<ProjectileOverlapAttack>();
            attack.impactEffect = spearHitEffect;
            ContentAddition.AddProjectile(spearProjectile);

            // The bundle-based effects below are cloned without network registration and then
            // registered as effects.
            ultImpactEffect = PrefabAPI.InstantiateClone(Assets.MainAssetBundle.LoadAsset<GameObject>("ultImpact"), "PantheonUltImpactEffect", false);
            Utils.RegisterEffect(ultImpactEffect, 2f, "");

            jumpExplosionEffect = PrefabAPI.InstantiateClone(Assets.MainAssetBundle.LoadAsset<GameObject>("jumpExplosion"), "PantheonJumpExplosionEffect", false);
            Utils.RegisterEffect(jumpExplosionEffect, 2f, "");

            thrustVFX = PrefabAPI.InstantiateClone(Assets.MainAssetBundle.LoadAsset<GameObject>("thrustVFX"), "PantheonThrustEffect", false);
            Utils.RegisterEffect(thrustVFX, 1f, "");

            thrustVFXSimple = PrefabAPI.InstantiateClone(Assets.MainAssetBundle.LoadAsset<GameObject>("thrustVFXSimple"), "PantheonThrustEffectSimple", false);
            Utils.RegisterEffect(thrustVFXSimple, 1f, "");

            shieldSwipeVFX = PrefabAPI.InstantiateClone(Assets.MainAssetBundle.LoadAsset<GameObject>("SlashFX"), "PantheonShieldSwipeEffect", false);
            Utils.RegisterEffect(shieldSwipeVFX, 1f, "");

            // Loader's fist-loop effect is cloned and given new materials for its particle
            // renderers.
            kickVFX = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/LoaderFistLoop.prefab").WaitForCompletion(), "PantheonKickEffect", false);

            // The ring material is instantiated, giving a copy, so tinting it red does not change
            // the shared base-game material used by other effects.
            Material ringMaterial = GameObject.Instantiate<Material>(Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matOmniRing2.mat").WaitForCompletion());
            ringMaterial.SetColor("_TintColor", Color.red);

            foreach (ParticleSystemRenderer rend in kickVFX.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Renderers are matched by exact name; any renderer not listed keeps its original
                // material.
                switch (rend.name)
                {
                    case "Ring Billboards":

                        rend.material = Addressables.LoadAssetAsync<Material>("RoR2/Base/TeamWarCry/matTeamWarCryRings02.mat").WaitForCompletion();

                        break;
                    case "Sparks, Fast":

                        rend.material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Captain/matCaptainTracerHead.mat").WaitForCompletion();

                        break;
                    case "OmniBillboard":

                        rend.material = ringMaterial;

                        break;
                    case "LoaderLightning":

                        rend.material = Addressables.LoadAssetAsync<Material>("RoR2/Base/Teleporters/matTPShockwave.mat").WaitForCompletion();

                        break;
                    case "SwingTrail":

                        rend.material = Assets.MainAssetBundle.LoadAsset<Material>("airbusrt 2");

                        break;
                }

            }

            Utils.RegisterEffect(kickVFX, 0.3f, "");
        }
    }
}
