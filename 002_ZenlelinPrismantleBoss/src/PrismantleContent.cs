/*
 * Builds every piece of the Prismantle boss once, as Build is called, by cloning stock Nullifier
 * body and master prefabs and reshaping them. The body keeps Titan health values, has its own name
 * tokens, stats and death state, and its stock skills are swapped for three new ones, each in a
 * single-variant family. The master's AI drivers are rebuilt to pick among those skills by
 * distance, and a spawn card and a crystal projectile with a particle ghost are registered last.
 * Prefabs, skill defs and the spawn card are kept in static fields for other code to read.
 */
using BepInEx;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Zenlelin.PrismantleBoss
{
    internal static class PrismantleContent
    {
        internal static GameObject Body, Master, CrystalProjectile; internal static SkillDef VolleySkill, ClawSkill, RushSkill; internal static CharacterSpawnCard SpawnCard;
        internal static float TitanBaseHealth, TitanLevelHealth;
        /// <summary>
        /// Blocks until the Addressables load finishes, so Build runs start to end in a single
        /// call.
        /// </summary>
        private static T Load<T>(string address) where T : UnityEngine.Object => Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
        internal static void Build()
        {
            PrismantleBeastAssets.Preload();
            // Each custom state type is registered before any skill or death behaviour refers to
            // it.
            foreach (var s in new[] { typeof(PrismVolley), typeof(Shatterclaw), typeof(BasaltRush), typeof(PrismantleDeath) }) ContentAddition.AddEntityState(s,out _);
            Body = PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Nullifier/NullifierBody.prefab"), "ZenlelinPrismantleBody", true);
            var titan = Load<GameObject>("RoR2/Base/Titan/TitanBody.prefab").GetComponent<CharacterBody>();
            // Titan health is read from the Titan prefab and used as this body's base and
            // per-level health.
            TitanBaseHealth = titan.baseMaxHealth;
            TitanLevelHealth = titan.levelMaxHealth;
            var c = Body.GetComponent<CharacterBody>();
            c.baseNameToken="ZENLELIN_PRISMANTLE_NAME"; c.subtitleNameToken="ZENLELIN_PRISMANTLE_SUBTITLE";
            LanguageAPI.Add(c.baseNameToken,"Prismantle Behemoth"); LanguageAPI.Add(c.subtitleNameToken,"Keeper of the Crystalline Oath");
            c.baseMaxHealth=TitanBaseHealth; c.levelMaxHealth=TitanLevelHealth; c.baseDamage=40; c.levelDamage=8; c.baseArmor=20; c.levelArmor=0; c.baseRegen=c.levelRegen=0; c.isChampion=true; c.baseMoveSpeed=6; c.baseAttackSpeed=1; c.levelAttackSpeed=0; c.bodyColor=new Color(.6f,.28f,.85f);
            // The machine named "Body" starts in and returns to GenericCharacterMain, and every
            // other machine on the body uses Idle.
            foreach (var m in Body.GetComponents<EntityStateMachine>()) m.initialStateType=m.mainStateType=new SerializableEntityStateType(m.customName=="Body"?typeof(GenericCharacterMain):typeof(Idle));
            Body.GetComponent<CharacterDeathBehavior>().deathState=new SerializableEntityStateType(typeof(PrismantleDeath));
            var model=Body.GetComponent<ModelLocator>(); model.dontReleaseModelOnDeath=true; model.preserveModel=false;
            var net=Body.GetComponent<NetworkStateMachine>();
            // The private stateMachines field is overwritten by reflection, so the network
            // component tracks exactly the machines now on the clone.
            typeof(NetworkStateMachine).GetField("stateMachines",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).SetValue(net,Body.GetComponents<EntityStateMachine>());
            var locomotion=Body.GetComponents<EntityStateMachine>().First(s=>s.customName=="Body");
            var idle=Body.GetComponents<EntityStateMachine>().Where(s=>s!=locomotion).ToArray();
            // Hurt and death both drive the "Body" machine and send every other machine to idle,
            // using the same split as death below.
            var hp=Body.GetComponent<SetStateOnHurt>(); hp.targetStateMachine=locomotion; hp.idleStateMachine=idle;
            var death=Body.GetComponent<CharacterDeathBehavior>(); death.deathStateMachine=locomotion; death.idleStateMachine=idle;
            // Every stock GenericSkill is destroyed right away, so only the three slots added
            // below remain on the body.
            foreach (var vanilla in Body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(vanilla);
            var skills=Body.GetComponent<SkillLocator>(); skills.special=null; skills.primary=skills.secondary=skills.utility=null;
            VolleySkill=Skill("Prism Volley",typeof(PrismVolley),6); ClawSkill=Skill("Shatterclaw",typeof(Shatterclaw),4); RushSkill=Skill("Basalt Rush",typeof(BasaltRush),9);
            skills.primary=Slot(VolleySkill); skills.secondary=Slot(ClawSkill); skills.utility=Slot(RushSkill);
            // The aim origin is a child of the model, 4.6 up and 1.7 forward, so attacks aim from
            // that point as the model moves.
            var origin=new GameObject("PrismantleAimOrigin").transform; origin.SetParent(Body.GetComponent<ModelLocator>().modelTransform,false); origin.localPosition=new Vector3(0,4.6f,1.7f); c.aimOriginTransform=origin;
            Body.AddComponent<PrismantleNavigationGate>();
            Body.AddComponent<PrismantleFracture>(); Body.AddComponent<PrismantleModel>(); Body.AddComponent<PrismantleCombatPresentation>(); Body.AddComponent<PrismantleMotorGate>();
            var titanRewards=Body.GetComponent<DeathRewards>();
            var nullifierRewards=titan.GetComponent<DeathRewards>();
            // Copies the Titan prefab's boss drop table onto the cloned body's DeathRewards, only
            // when both components exist.
            if (titanRewards && nullifierRewards) titanRewards.bossDropTable=nullifierRewards.bossDropTable;
            ContentAddition.AddBody(Body);
            Master=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Nullifier/NullifierMaster.prefab"),"ZenlelinPrismantleMaster",true);
            Master.GetComponent<CharacterMaster>().bodyPrefab=Body;
            // Stock drivers are removed so that only the five below are left, in the order shown.
            foreach (var d in Master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(d);
            // BaseAI tries drivers in order and uses the first one that matches. For example, with
            // a target 7 m away and the claw cooling down, rush fails (needs 14), volley matches
            // if ready (6 to 85), pursue fails (needs 8), and "Face close target" makes the boss
            // stop and face.
            Driver("Claw close target",SkillSlot.Secondary,0,9,AISkillDriver.MovementType.Stop,true);
            Driver("Rush medium target",SkillSlot.Utility,14,32,AISkillDriver.MovementType.Stop,true);
            Driver("Crystal ranged target",SkillSlot.Primary,6,85,AISkillDriver.MovementType.Stop,true);
            Driver("Pursue target",SkillSlot.None,8,1000,AISkillDriver.MovementType.ChaseMoveTarget,false);
            Driver("Face close target",SkillSlot.None,0,8,AISkillDriver.MovementType.Stop,false);
            ContentAddition.AddMaster(Master);
            // The spawn card costs 600 director credits, uses the golem hull and ground nodes, and
            // allows elites and boss use.
            SpawnCard=ScriptableObject.CreateInstance<CharacterSpawnCard>(); SpawnCard.name="cscZenlelinPrismantle"; SpawnCard.prefab=Master; SpawnCard.sendOverNetwork=true; SpawnCard.hullSize=HullClassification.Golem;
            SpawnCard.nodeGraphType=MapNodeGroup.GraphType.Ground; SpawnCard.directorCreditCost=600; SpawnCard.forbiddenAsBoss=false; SpawnCard.noElites=false; SpawnCard.occupyPosition=true;
            BuildProjectile();
        }
        static SkillDef Skill(string name,Type state,float cooldown)
        {
            // requiresRushPath is set only for the Basalt Rush def.
            var s=ScriptableObject.CreateInstance<PrismantleSkillDef>();
            s.requiresRushPath=state==typeof(BasaltRush);
            // The skill name drops the spaces, as in "Basalt Rush" to "PrismantleBasaltRush".
            // Every skill holds one stock, runs on the "Weapon" machine, and starts its cooldown
            // only after the state ends.
            s.skillName=s.name="Prismantle"+name.Replace(" ",""); s.activationState=new SerializableEntityStateType(state); s.activationStateMachineName="Weapon"; s.interruptPriority=InterruptPriority.Skill; s.baseRechargeInterval=cooldown; s.baseMaxStock=s.rechargeStock=s.requiredStock=s.stockToConsume=1; s.beginSkillCooldownOnSkillEnd=s.fullRestockOnAssign=s.isCombatSkill=true;
            ContentAddition.AddSkillDef(s); return s;
        }
        static GenericSkill Slot(SkillDef skill)
        {
            var family=ScriptableObject.CreateInstance<SkillFamily>(); family.name=skill.skillName+"Family"; family.variants=new SkillFamily.Variant[]{new SkillFamily.Variant{skillDef=skill}}; ContentAddition.AddSkillFamily(family);
            // The private _skillFamily field is set by reflection, so the new slot carries the
            // one-variant family built above.
            var instance=Body.AddComponent<GenericSkill>(); typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(instance,family); return instance;
        }
        static void Driver(string name,SkillSlot skill,float min,float max,AISkillDriver.MovementType movement,bool ready)
        {
            // Line of sight to the target is needed to select and to use the driver only when it
            // fires a skill. Movement-only drivers skip that check. Each driver is re-evaluated
            // every 0.2 s.
            var d=Master.AddComponent<AISkillDriver>(); d.customName=name; d.skillSlot=skill; d.requireSkillReady=ready; d.minDistance=min; d.maxDistance=max; d.moveTargetType=AISkillDriver.TargetType.CurrentEnemy; d.aimType=AISkillDriver.AimType.AtCurrentEnemy; d.movementType=movement; d.selectionRequiresTargetLoS=skill!=SkillSlot.None; d.activationRequiresTargetLoS=skill!=SkillSlot.None; d.shouldSprint=false; d.driverUpdateTimerOverride=.2f;
        }
        static void BuildProjectile()
        {
            CrystalProjectile=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Mage/MageFireboltBasic.prefab"),"ZenlelinPrismantleCrystal",true);
            // At 45 m/s for 2 s a crystal flies at most 90 m, beyond the volley driver's 85 m
            // range. It uses the ghost built below, not an addressable one.
            var px=CrystalProjectile.GetComponent<ProjectileSimple>(); px.desiredForwardSpeed=45; px.lifetime=2; px.updateAfterFiring=true; CrystalProjectile.GetComponent<ProjectileDamage>().damageType=DamageType.Generic; var control=CrystalProjectile.GetComponent<ProjectileController>(); control.procCoefficient=1; control.allowPrediction=false; control.ghostPrefabAddress=null;
            // Ghost templates sit under an inactive root that survives scene loads, so the
            // template never runs in a scene.
            var templates=new GameObject("PrismantleVisualTemplates"); templates.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(templates);
            var ghost=new GameObject("PrismantleCrystalGhost"); ghost.transform.SetParent(templates.transform,false); ghost.AddComponent<ProjectileGhostController>(); ghost.AddComponent<CrystalVisual>(); control.ghostPrefab=ghost;
            // The explosion settings apply only when the cloned projectile has an impact
            // explosion. It then bursts with a 1.4 m radius on hitting an enemy or the world.
            var e=CrystalProjectile.GetComponent<ProjectileImpactExplosion>(); if(e){e.blastRadius=1.4f;e.blastDamageCoefficient=1;e.destroyOnEnemy=true;e.destroyOnWorld=true;}
            ContentAddition.AddProjectile(CrystalProjectile);
        }
    }
}
