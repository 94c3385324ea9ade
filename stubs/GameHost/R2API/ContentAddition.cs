// Stand-in for R2API's ContentAddition: puts a plug-in's content into the host's content lists; the same thing twice is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static partial class ContentAddition
    {
        static readonly ManualLogSource log = new ManualLogSource("R2API.ContentManagement");

        /// <summary>
        /// Here there is no component check, while R2API also refuses a body prefab without a
        /// CharacterBody, a master without a CharacterMaster, a projectile without a
        /// ProjectileController and an effect without an EffectComponent.
        /// </summary>
        public static bool AddBody(GameObject bodyPrefab) => Add(HostContent.bodyPrefabs, bodyPrefab, bodyPrefab ? bodyPrefab.name : null);

        public static bool AddMaster(GameObject masterPrefab) => Add(HostContent.masterPrefabs, masterPrefab, masterPrefab ? masterPrefab.name : null);

        public static bool AddProjectile(GameObject projectilePrefab) => Add(HostContent.projectilePrefabs, projectilePrefab, projectilePrefab ? projectilePrefab.name : null);

        public static bool AddEffect(GameObject effectPrefab) => Add(HostContent.effectPrefabs, effectPrefab, effectPrefab ? effectPrefab.name : null);

        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(HostContent.survivorDefs, survivorDef, survivorDef ? survivorDef.name : null);

        public static bool AddSkillDef(SkillDef skillDef) => Add(HostContent.skillDefs, skillDef, skillDef ? skillDef.name : null);

        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(HostContent.skillFamilies, skillFamily, skillFamily ? skillFamily.name : null);

        public static bool AddBuffDef(BuffDef buffDef) => Add(HostContent.buffDefs, buffDef, buffDef ? buffDef.name : null);

        public static bool AddUnlockableDef(UnlockableDef unlockableDef) => Add(HostContent.unlockableDefs, unlockableDef, unlockableDef ? unlockableDef.cachedName : null);

        public static bool AddSceneDef(SceneDef sceneDef) => Add(HostContent.sceneDefs, sceneDef, sceneDef ? sceneDef.cachedName : null);

        public static void AddEntityState<T>(out bool wasAdded) where T : EntityState => AddEntityState(typeof(T), out wasAdded);

        public static void AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && typeof(EntityState).IsAssignableFrom(entityStateType) && !entityStateType.IsAbstract
                && !HostContent.entityStateTypes.Contains(entityStateType);
            if (wasAdded) HostContent.entityStateTypes.Add(entityStateType);
            else log.LogWarning("Entity state type " + entityStateType + " was not added: it is no concrete EntityState or is already registered");
        }

        // Refuses nothing, the same object twice, or another one under the same (non-empty) name.
        static bool Add<T>(List<T> list, T content, string name) where T : UnityEngine.Object
        {
            if (!content || list.Contains(content) || !string.IsNullOrEmpty(name) && list.Any(c => c && Name(c) == name))
            {
                log.LogError("Content " + (content ? name : "null") + " was not added: it is missing or already registered");
                return false;
            }
            list.Add(content);
            return true;
        }

        static string Name(UnityEngine.Object content) => content switch
        {
            SceneDef scene => scene.cachedName,
            UnlockableDef unlockable => unlockable.cachedName,
            _ => content.name
        };
    }
}
