/*
 * Builds and registers a new survivor by cloning the Mercenary body and display prefabs, removing
 * the donor's skills, and attaching new skill families, tokens, a model, a display and four
 * projectiles. Build is the entry point. It registers entity states first, because the skill
 * definitions it then creates point at those states. It then fills the body, adds light
 * alternatives to each skill slot, defines the survivor, builds the display, and finally builds
 * the projectiles. The public static prefab fields stay null until Build has run. Order matters
 * inside BuildProjectiles: the rift is cloned from the already configured orb, and BuildDisplay
 * clones the body model only after the supplied model and pose have been attached.
 */
using EntityStates;
using EntityStates.VoidSurvivor.Weapon;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Audio;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.ResourceManagement.AsyncOperations;
using VoidStates = EntityStates.VoidSurvivor;

namespace Zenlelin.Habeas
{
    internal static class Content
    {
        /// <summary>
        /// Prefabs built and registered by Build and BuildProjectiles; each is null until those
        /// have run.
        /// </summary>
        internal static GameObject Body, OrbProjectile, RiftProjectile, SingularityProjectile, SwordHit;
        internal static GameObject GroundZoneProjectile;
        /// <summary>
        /// Reads the controller's non-public loop sound through reflection, since the field cannot
        /// be reached directly.
        /// </summary>
        internal static LoopSoundDef FlightSound(ProjectileController controller) => (LoopSoundDef)FlightSoundField.GetValue(controller);
        internal static SurvivorDef Survivor;
        /// <summary>
        /// Lets Assign write a family straight into a GenericSkill it has just added at runtime.
        /// </summary>
        private static readonly FieldInfo FamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Looked up when the class initializes; if the field is absent, the thrown exception
        /// surfaces as a type initialization failure on first use of Content.
        /// </summary>
        private static readonly FieldInfo FlightSoundField = typeof(ProjectileController).GetField("flightSoundLoop", BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingFieldException(typeof(ProjectileController).FullName, "flightSoundLoop");
        /// <summary>
        /// Blocks until the Addressables load finishes; the Unity null test turns a missing asset
        /// into an exception naming the address, so Build stops rather than continuing with a null
        /// prefab.
        /// </summary>
        internal static T Load<T>(string address) where T : UnityEngine.Object
        {
            T asset = Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
            if (!asset) throw new InvalidOperationException("Missing Habeas asset: " + address);
            return asset;
        }
        internal static void Build()
        {
            // States are registered before any SkillDef refers to them through
            // SerializableEntityStateType below.
            foreach (System.Type state in new[]{typeof(CosmicSlash),typeof(SeekingOrb),typeof(VoidBlink),typeof(SingularityCast),typeof(RadiantSeverance),typeof(LanceOfDawn),typeof(Sanctuary),typeof(ConsecratedVerdict)}) ContentAddition.AddEntityState(state,out _);
            LightContent.BuildBuff();
            // The donor's skill locator is kept only for its icons. The slot icons passed from it
            // are replaced by bundled icons further down, while the passive keeps the donor icon.
            GameObject donor=Load<GameObject>("RoR2/Base/Merc/MercBody.prefab"); SkillLocator donorSkills=donor.GetComponent<SkillLocator>();
            SwordHit=PolishedEffects.Impact(true);
            // Networked clone; every later change edits this copy, not the Mercenary prefab.
            Body=PrefabAPI.InstantiateClone(donor,"ZenlelinHabeasBody",true);
            ExpansionRequirementComponent expansion=Body.GetComponent<ExpansionRequirementComponent>();
            // Removes the donor's expansion requirement component from the clone when one is
            // present.
            if(expansion)UnityEngine.Object.DestroyImmediate(expansion);
            // DestroyImmediate takes the donor skills off at once, so the GenericSkills created by
            // Assign are the only ones on the body.
            foreach(GenericSkill generic in Body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(generic);
            CharacterBody body=Body.GetComponent<CharacterBody>();
            body.baseNameToken="ZENLELIN_HABEAS_NAME"; body.subtitleNameToken="ZENLELIN_HABEAS_SUBTITLE";
            body.bodyColor=new Color(.55f,.22f,.95f); body.dontCull=true;
            body.skinIndex=0u; body.portraitIcon=SkillIcons.Load("portrait").texture;
            Body.AddComponent<HabeasIdentity>();
            Body.AddComponent<SanctuaryVisualController>();
            // Every state machine except "Body" gets Idle as both its initial and main state.
            foreach(EntityStateMachine machine in Body.GetComponents<EntityStateMachine>())
            {
                if(machine.customName!="Body") machine.initialStateType=machine.mainStateType=new SerializableEntityStateType(typeof(EntityStates.Idle));
            }
            SkillLocator skills=Body.GetComponent<SkillLocator>();
            // Descriptions embed config values through Percent, so a sword damage of 2.4 reads as
            // "240% damage".
            skills.primary=Assign("Primary",Skill<CosmicSlash>("CosmicSlash","Cosmic Severance","Hold to swing every <style=cIsUtility>0.67 seconds</style>, scaling with attack speed. Deal <style=cIsDamage>"+Percent(Plugin.SwordDamage.Value)+" damage</style> and launch a piercing horizontal rift for <style=cIsDamage>"+Percent(Plugin.RiftDamage.Value)+" damage</style>. Nearby enemies can take <style=cIsUtility>both hits</style>. Applies corruption.",0f,false,donorSkills.primary.skillFamily.variants[0].skillDef.icon));
            // Lowered from the Skill priority that Skill sets by default.
            skills.primary.skillFamily.variants[0].skillDef.interruptPriority=InterruptPriority.Any;
            skills.secondary=Assign("Secondary",Skill<SeekingOrb>("SeekingOrb","Void Sentence","Release the Void Jailer's death orb. It seeks visible enemies at <style=cIsUtility>"+Plugin.OrbSpeed.Value+" m/s</style>, is blocked by terrain and detonates <style=cIsUtility>after 5 seconds in a 6 m radius</style> for <style=cIsDamage>"+Percent(Plugin.OrbDamage.Value)+" damage</style>. Contact does not detonate it early. Applies corruption. No instant kill.",Plugin.OrbCooldown.Value,true,donorSkills.secondary.skillFamily.variants[0].skillDef.icon));
            SkillDef blink=Skill<VoidBlink>("VoidBlink","Void Recess","Blink <style=cIsUtility>12 m in your movement direction</style>, stopping at terrain, and emerge from the ground. Corrupt a <style=cIsUtility>6 m zone for 2 seconds</style>, applying <style=cIsDamage>one Collapse stack every 0.1 seconds</style> to enemies inside. Uses facing direction while standing still.",Plugin.BlinkCooldown.Value,true,donorSkills.utility.skillFamily.variants[0].skillDef.icon);
            // Runs on the Body machine rather than the Weapon machine that Skill assigns, and uses
            // a higher priority than the default.
            blink.activationStateMachineName="Body"; blink.interruptPriority=InterruptPriority.PrioritySkill;
            skills.utility=Assign("Utility",blink);
            skills.special=Assign("Special",Skill<SingularityCast>("Singularity","Final Jurisdiction","Place a singularity for <style=cIsUtility>5 seconds</style>. Pull nearby enemies and deal <style=cIsDamage>"+Percent(Plugin.SingularityDamage.Value)+" damage per second</style>. Each pulse applies corruption.",Plugin.SingularityCooldown.Value,true,donorSkills.special.skillFamily.variants[0].skillDef.icon));
            // The two arrays are index-aligned: each slot's first variant gets the bundled icon
            // named in the same position, overwriting the donor icon passed in above.
            string[] slotNames={"primary","secondary","utility","special"};
            GenericSkill[] generatedSkills={skills.primary,skills.secondary,skills.utility,skills.special};
            for(int i=0;i<generatedSkills.Length;i++)generatedSkills[i].skillFamily.variants[0].skillDef.icon=SkillIcons.Load(slotNames[i]);
            // The light skills are appended as second variants by AddAlternative, so each slot's
            // void skill stays the default at index 0.
            SkillDef lightPrimary=Skill<RadiantSeverance>("RadiantSeverance","Radiant Severance","Hold to swing every <style=cIsUtility>0.67 seconds</style>, scaling with attack speed. Deal <style=cIsDamage>240% sword damage</style> and release a piercing wave for <style=cIsDamage>180% damage</style>. Nearby enemies can take both hits. <style=cIsUtility>Light: does not apply Collapse.</style>",0f,false,SkillIcons.Load("light-primary"));
            lightPrimary.interruptPriority=InterruptPriority.Any; AddAlternative(skills.primary,lightPrimary);
            AddAlternative(skills.secondary,Skill<LanceOfDawn>("LanceOfDawn","Lance of Dawn","Launch a focused light spear up to <style=cIsUtility>40 m</style>, piercing up to <style=cIsUtility>5 enemies</style> for <style=cIsDamage>600% damage each</style>. Stops at terrain. <style=cIsUtility>Light: does not apply Collapse.</style>",8f,true,SkillIcons.Load("light-secondary")));
            SkillDef sanctuary=Skill<Sanctuary>("Sanctuary","Sanctuary","For <style=cIsUtility>4 seconds</style>, regenerate <style=cIsHealing>4% maximum health per second</style> and gain <style=cIsUtility>60 armor</style>. Refreshes without stacking. Healing respects healing modifiers; cannot revive. No damage or Collapse.",12f,true,SkillIcons.Load("light-utility"));
            // Same machine and priority overrides as the blink, so both utility variants activate
            // the same way.
            sanctuary.activationStateMachineName="Body"; sanctuary.interruptPriority=InterruptPriority.PrioritySkill;
            AddAlternative(skills.utility,sanctuary);
            AddAlternative(skills.special,Skill<ConsecratedVerdict>("ConsecratedVerdict","Consecrated Verdict","Consecrate a stationary <style=cIsUtility>10 m zone for 5 seconds</style>, dealing <style=cIsDamage>300% damage per second</style> in half-second pulses. No pull. <style=cIsUtility>Light: does not apply Collapse.</style>",22f,true,SkillIcons.Load("light-special")));
            // A new passive built from the two tokens below, reusing the Mercenary passive icon.
            skills.passiveSkill=new SkillLocator.PassiveSkill{enabled=true,skillNameToken="ZENLELIN_HABEAS_PASSIVE",skillDescriptionToken="ZENLELIN_HABEAS_PASSIVE_DESC",icon=donorSkills.passiveSkill.icon};
            LanguageAPI.Add("ZENLELIN_HABEAS_PASSIVE","Corruption");
            LanguageAPI.Add("ZENLELIN_HABEAS_PASSIVE_DESC","Direct void attacks apply <style=cIsDamage>Collapse</style>, dealing <style=cIsDamage>"+Percent(Plugin.CollapseDamage.Value)+" damage per stack after 3 seconds</style>. The sword and rift stack independently. Light skills do not apply Collapse. Retains Mercenary's double jump.");
            // The supplied model and pose go onto the body model before BuildDisplay clones it, so
            // the selection model carries them too.
            SuppliedModel.Apply(Body.GetComponent<ModelLocator>().modelTransform.gameObject);
            HabeasPose.Attach(Body.GetComponent<ModelLocator>().modelTransform.gameObject,false);
            ContentAddition.AddBody(Body);
            Survivor=ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name="ZenlelinHabeasTheDivine";
            Survivor.bodyPrefab=Body;
            // Not networked, since this copy is only used on the selection screen.
            Survivor.displayPrefab=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Merc/MercDisplay.prefab"),"ZenlelinHabeasDisplay",false);
            // Needs Survivor.displayPrefab to be assigned already and the body model to be final.
            BuildDisplay();
            Survivor.primaryColor=body.bodyColor;
            Survivor.displayNameToken=body.baseNameToken;
            Survivor.descriptionToken="ZENLELIN_HABEAS_DESCRIPTION";
            Survivor.outroFlavorToken="ZENLELIN_HABEAS_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken="ZENLELIN_HABEAS_FAILURE";
            Survivor.desiredSortPosition=20f;
            Survivor.hidden=false;
            ContentAddition.AddSurvivorDef(Survivor);
            LanguageAPI.Add(body.baseNameToken,"Habeas the Divine");
            LanguageAPI.Add(body.subtitleNameToken,"Judgment Beyond the Veil");
            LanguageAPI.Add(Survivor.descriptionToken,"<style=cIsUtility>Habeas the Divine</style> cuts reality with a cosmic blade. Fight close to land both the sword and traveling rift, guide seeking void orbs, blink through the void, and trap enemies in a five-second singularity.\n\nBy Zenlelin. Corruption currently uses native Collapse.");
            LanguageAPI.Add(Survivor.outroFlavorToken,"...and so they left, with no appeal remaining.");
            LanguageAPI.Add(Survivor.mainEndingEscapeFailureFlavorToken,"...and so they vanished, beyond the reach of judgment.");
            // Projectiles are built last; the light set comes after the void set.
            BuildProjectiles();
            LightContent.BuildProjectiles();
        }
        /// <summary>
        /// Replaces the donor display's character model with a trimmed, posed copy of the body
        /// model, then gives that copy its own single skin.
        /// </summary>
        private static void BuildDisplay()
        {
            // Resets the clone's root scale, so the 0.8 scale set below is the only shrink applied
            // to the model.
            Survivor.displayPrefab.transform.localScale=Vector3.one;
            // Replace the cloned display model with a rig-only copy of the body model.
            UnityEngine.Object.DestroyImmediate(Survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject);
            // Cloned from the finished body model, so it already holds the identity, pose and wing
            // components that the code below reads.
            GameObject model=PrefabAPI.InstantiateClone(Body.GetComponent<ModelLocator>().modelTransform.gameObject,"HabeasSelectionModel",false);
            model.transform.SetParent(Survivor.displayPrefab.transform,false);
            // Parented without keeping world position, then placed at the origin, turned 23
            // degrees and shrunk to 0.8 of its size.
            model.transform.localPosition=Vector3.zero; model.transform.localRotation=Quaternion.Euler(0f,-23f,0f); model.transform.localScale=Vector3.one*.8f;
            // Detached from any body, since the preview has no CharacterBody.
            CharacterModel modelComponent=model.GetComponent<CharacterModel>(); modelComponent.body=null;
            // Selection preview keeps only the visual rig, renderers, and wing animation.
            foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Whitelist: any MonoBehaviour not named here is destroyed. The animation events
                // component is matched by type name rather than by type.
                if (!(behaviour is CharacterModel) && !(behaviour is ModelSkinController) &&
                    !(behaviour is ChildLocator) && !(behaviour is HabeasModelIdentity) &&
                    !(behaviour is HabeasPose) && !(behaviour is Zenlelin.Pantheon.LegacyRetargetBinding) &&
                    !(behaviour is WingAnimation) && behaviour.GetType().Name != "AnimationEvents") UnityEngine.Object.DestroyImmediate(behaviour);
            }
            // Physics parts are removed outright, while lights are only switched off.
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (Joint joint in model.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
            foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            foreach (Light light in model.GetComponentsInChildren<Light>(true)) light.enabled=false;
            // Both calls expect HabeasPose and WingAnimation on the model root; if either is
            // missing, GetComponent returns null and the assignment throws.
            model.GetComponent<HabeasPose>().IsDisplay=true;
            model.GetComponent<WingAnimation>().IsDisplay=true;
            // The mesh replacement maps the renderer to its own current mesh, so applying this
            // skin keeps the supplied mesh on the preview.
            SkinnedMeshRenderer renderer=model.GetComponent<HabeasModelIdentity>().Renderer;
            SkinDef displaySkin=Skins.CreateNewSkinDef(new SkinDefParamsInfo
            {
                Name="ZenlelinHabeasDisplaySkin",
                NameToken="ZENLELIN_HABEAS_SKIN",
                RootObject=model,
                Icon=Body.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef.icon,
                BaseSkins=Array.Empty<SkinDef>(),
                RendererInfos=modelComponent.baseRendererInfos,
                MeshReplacements=new[]{new RoR2.SkinDefParams.MeshReplacement{renderer=renderer,mesh=renderer.sharedMesh}},
                GameObjectActivations=Array.Empty<RoR2.SkinDefParams.GameObjectActivation>(),
                ProjectileGhostReplacements=Array.Empty<RoR2.SkinDefParams.ProjectileGhostReplacement>(),
                MinionSkinReplacements=Array.Empty<RoR2.SkinDefParams.MinionSkinReplacement>()
            });
            // The preview's skin controller now offers this display skin alone.
            model.GetComponent<ModelSkinController>().skins=new[]{displaySkin};
        }
        /// <summary>
        /// Converts a coefficient to a whole-number percent: 1.5 gives 150 and so "150%".
        /// </summary>
        private static string Percent(float value)=>(value*100f).ToString("0")+"%";
        /// <summary>
        /// Creates and registers a one-charge SkillDef with its name and description tokens. For
        /// example, "CosmicSlash" becomes the skill name "ZenlelinHabeasCosmicSlash" with tokens
        /// ZENLELIN_HABEAS_COSMICSLASH and ZENLELIN_HABEAS_COSMICSLASH_DESC. It defaults to the
        /// Weapon machine and Skill priority, and callers change those fields after it returns. A
        /// cooldown of 0 together with press false gives a hold-to-repeat primary.
        /// </summary>
        private static SkillDef Skill<T>(string name,string title,string description,float cooldown,bool press,Sprite icon) where T:EntityState
        {
            SkillDef skill=ScriptableObject.CreateInstance<SkillDef>();
            skill.name=skill.skillName="ZenlelinHabeas"+name;
            skill.skillNameToken="ZENLELIN_HABEAS_"+name.ToUpperInvariant();
            skill.skillDescriptionToken=skill.skillNameToken+"_DESC";
            LanguageAPI.Add(skill.skillNameToken,title); LanguageAPI.Add(skill.skillDescriptionToken,description);
            skill.activationState=new SerializableEntityStateType(typeof(T));
            skill.activationStateMachineName="Weapon";
            skill.interruptPriority=InterruptPriority.Skill;
            skill.baseRechargeInterval=cooldown;
            skill.baseMaxStock=skill.rechargeStock=skill.requiredStock=skill.stockToConsume=1;
            skill.fullRestockOnAssign=true;
            skill.resetCooldownTimerOnUse=true;
            skill.cancelSprintingOnActivation=true;
            skill.isCombatSkill=true; skill.mustKeyPress=press; skill.icon=icon;
            ContentAddition.AddSkillDef(skill);
            return skill;
        }
        /// <summary>
        /// Wraps a definition in a new one-variant family, registers it, and adds a new
        /// GenericSkill to Body. The family is set through reflection because the field is not
        /// public. This needs Body to be assigned already, and the donor skills to be gone so they
        /// do not sit alongside the new ones.
        /// </summary>
        private static GenericSkill Assign(string slot,SkillDef definition)
        {
            SkillFamily family=ScriptableObject.CreateInstance<SkillFamily>();
            family.name="ZenlelinHabeas"+slot+"Family";
            family.variants=new[]{new SkillFamily.Variant{skillDef=definition,viewableNode=new ViewablesCatalog.Node(definition.skillNameToken,false,null)}};
            ContentAddition.AddSkillFamily(family);
            GenericSkill generic=Body.AddComponent<GenericSkill>(); generic.skillName=slot;
            FamilyField.SetValue(generic,family);
            return generic;
        }
        /// <summary>
        /// Grows the slot's variant array by one and puts the new skill last. A family holding one
        /// variant ends up with two, with the added skill at index 1. Because this changes the
        /// family object that Assign registered, the new variant shows in that slot's loadout.
        /// </summary>
        private static void AddAlternative(GenericSkill slot,SkillDef definition)
        {
            SkillFamily.Variant[] old=slot.skillFamily.variants;
            SkillFamily.Variant[] next=new SkillFamily.Variant[old.Length+1];
            Array.Copy(old,next,old.Length);
            next[old.Length]=new SkillFamily.Variant{skillDef=definition,viewableNode=new ViewablesCatalog.Node(definition.skillNameToken,false,null)};
            slot.skillFamily.variants=next;
        }
        /// <summary>
        /// Builds a skin whose base is the model's current first skin, with no renderer or mesh
        /// changes of its own, then makes it the controller's only skin. This needs
        /// controller.skins to hold at least one entry.
        /// </summary>
        private static void AddSkin()
        {
            GameObject model=Body.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController controller=model.GetComponent<ModelSkinController>();
            SkinDef baseSkin=controller.skins[0];
            SkinDef skin=Skins.CreateNewSkinDef(new SkinDefParamsInfo{Name="ZenlelinHabeasPrototypeSkin",NameToken="DEFAULT_SKIN_NAME",RootObject=model,BaseSkins=new[]{baseSkin},RendererInfos=Array.Empty<CharacterModel.RendererInfo>(),Icon=Body.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef.icon,MeshReplacements=Array.Empty<RoR2.SkinDefParams.MeshReplacement>(),GameObjectActivations=Array.Empty<RoR2.SkinDefParams.GameObjectActivation>(),ProjectileGhostReplacements=Array.Empty<RoR2.SkinDefParams.ProjectileGhostReplacement>(),MinionSkinReplacements=Array.Empty<RoR2.SkinDefParams.MinionSkinReplacement>()});
            controller.skins=new[]{skin};
        }
        /// <summary>
        /// Clones four game prefabs into this survivor's projectiles. Each one has its donor
        /// behaviour stripped, its controller and damage settings overridden, its own components
        /// added, and is then registered with ContentAddition.
        /// </summary>
        private static void BuildProjectiles()
        {
            OrbProjectile=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab"),"ZenlelinHabeasSeekingOrb",true);
            // Donor targeting components are matched by type name and removed.
            foreach(MonoBehaviour component in OrbProjectile.GetComponents<MonoBehaviour>()) if(component.GetType().Name.Contains("TargetFinder"))UnityEngine.Object.DestroyImmediate(component);
            ProjectileController controller=OrbProjectile.GetComponent<ProjectileController>(); controller.allowPrediction=false; controller.procCoefficient=1f;
            controller.ghostPrefabAddress=null; OrbProjectile.GetComponent<ProjectileDamage>().damageType=DamageType.Generic;
            // The body outlives the 5 second explosion timer set below, so the blast happens
            // before the 6 second lifetime ends. updateAfterFiring keeps speed applied after
            // launch.
            ProjectileSimple simple=OrbProjectile.GetComponent<ProjectileSimple>(); simple.desiredForwardSpeed=Plugin.OrbSpeed.Value; simple.lifetime=6f; simple.updateAfterFiring=true;
            ProjectileImpactExplosion explosion=OrbProjectile.GetComponent<ProjectileImpactExplosion>(); explosion.blastRadius=6f; explosion.lifetime=5f; explosion.lifetimeRandomOffset=0f;
            // With every contact option off and the timer not waiting for impact, only the 5
            // second lifetime sets off the 6 m blast.
            explosion.destroyOnEnemy=explosion.destroyOnWorld=explosion.detonateOnEnemy=false; explosion.timerAfterImpact=false;
            explosion.blastDamageCoefficient=1f; explosion.blastProcCoefficient=1f; explosion.bonusBlastForce=Vector3.zero; explosion.fireChildren=false; explosion.applyDot=false;
            // Adds the target and steering components only if the donor lacks them; steering turns
            // up to 360 degrees per second on all axes.
            if(!OrbProjectile.GetComponent<ProjectileTargetComponent>())OrbProjectile.AddComponent<ProjectileTargetComponent>();
            var steer=OrbProjectile.GetComponent<ProjectileSteerTowardTarget>()??OrbProjectile.AddComponent<ProjectileSteerTowardTarget>(); steer.rotationSpeed=360f; steer.yAxisOnly=false;
            OrbProjectile.AddComponent<OrbSeeking>(); OrbProjectile.AddComponent<IgnoreOwnerTeam>();
            // The jailer visuals must be built before their ghost and explosion effects are read
            // here. Impact and expiry effects are cleared, leaving only the explosion effect.
            LightContent.BuildJailerVisuals(); controller.ghostPrefab=LightContent.JailerGhost; explosion.explosionEffect=LightContent.JailerExplosion; explosion.impactEffect=null; explosion.expiredEffect=null;
            ContentAddition.AddProjectile(OrbProjectile);
            // Cloned from the finished orb, so it inherits the controller settings, damage type
            // and team filtering. Its explosion, seeking, steering and colliders are then removed.
            RiftProjectile=PrefabAPI.InstantiateClone(OrbProjectile,"ZenlelinHabeasCosmicRift",true);
            UnityEngine.Object.DestroyImmediate(RiftProjectile.GetComponent<ProjectileImpactExplosion>());
            UnityEngine.Object.DestroyImmediate(RiftProjectile.GetComponent<OrbSeeking>());
            UnityEngine.Object.DestroyImmediate(RiftProjectile.GetComponent<ProjectileSteerTowardTarget>());
            foreach(Collider collider in RiftProjectile.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
            // A small trigger sphere, 0.55 m in radius, takes the place of the donor's colliders.
            SphereCollider trigger=RiftProjectile.AddComponent<SphereCollider>(); trigger.radius=.55f; trigger.isTrigger=true;
            // At 55 m/s for 1.2 seconds the rift travels at most 66 m.
            simple=RiftProjectile.GetComponent<ProjectileSimple>(); simple.desiredForwardSpeed=55f; simple.lifetime=1.2f;
            // Clears the inherited loop sound through reflection and uses a separate ghost.
            controller=RiftProjectile.GetComponent<ProjectileController>(); controller.ghostPrefabAddress=null; FlightSoundField.SetValue(controller,null);
            controller.ghostPrefab=PolishedEffects.Ghost(1,"HabeasSeveranceGhost");
            RiftProjectile.AddComponent<RiftWave>(); ContentAddition.AddProjectile(RiftProjectile);
            // The black hole donor loses its own explosion, fuse, pull and tether components.
            SingularityProjectile=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab"),"ZenlelinHabeasSingularity",true);
            foreach (MonoBehaviour component in SingularityProjectile.GetComponents<MonoBehaviour>())
            {
                if (component is ProjectileExplosion || component is ProjectileFuse || component is RadialForce || component.GetType().Name=="TetherVfxOrigin") UnityEngine.Object.DestroyImmediate(component);
            }
            // A proc coefficient of 0.2 on the singularity damage.
            controller=SingularityProjectile.GetComponent<ProjectileController>(); controller.allowPrediction=false; controller.procCoefficient=.2f; SingularityProjectile.GetComponent<ProjectileDamage>().damageType=DamageType.Generic;
            // A speed of zero keeps it where it is placed for its 5 second life.
            ProjectileSimple singularity=SingularityProjectile.GetComponent<ProjectileSimple>(); singularity.desiredForwardSpeed=0f; singularity.lifetime=5f;
            // Stretch donor scale/light curves longer than one second to the full lifetime.
            foreach (MonoBehaviour component in SingularityProjectile.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component.GetType().Name=="ObjectScaleCurve" || component.GetType().Name=="LightIntensityCurve")
                {
                    // timeMax is looked up by name. A curve set to 2 seconds becomes 5, while
                    // curves of 1 second or less keep their timing.
                    FieldInfo timeMax=component.GetType().GetField("timeMax");
                    if (timeMax!=null && (float)timeMax.GetValue(component)>1f) timeMax.SetValue(component,5f);
                }
            }
            // The original visuals are hidden after registration, and the ghost is swapped once
            // the reaver visuals exist.
            SingularityProjectile.AddComponent<SingularityField>(); ContentAddition.AddProjectile(SingularityProjectile);
            PolishedEffects.HideOriginal(SingularityProjectile);
            PolishedEffects.BuildReaverVisuals();
            controller.ghostPrefabAddress=null; controller.ghostPrefab=PolishedEffects.ReaverGhost;

            // The donor's damage zones, hit boxes, surface alignment and flicker are removed,
            // leaving the visuals only.
            GroundZoneProjectile=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamDotZone.prefab"),"ZenlelinHabeasCorruptGround",true);
            foreach (ProjectileDotZone dot in GroundZoneProjectile.GetComponentsInChildren<ProjectileDotZone>(true)) UnityEngine.Object.DestroyImmediate(dot);
            foreach (MonoBehaviour behaviour in GroundZoneProjectile.GetComponentsInChildren<MonoBehaviour>(true))
            {
                string name=behaviour.GetType().Name;
                if(behaviour is ProjectileDotZone||behaviour is HitBoxGroup||behaviour is HitBox||name=="AlignToNormal"||name=="FlickerLight")UnityEngine.Object.DestroyImmediate(behaviour);
                else if(name=="AnimateShaderAlpha"){
                    FieldInfo destroyOnEnd=behaviour.GetType().GetField("destroyOnEnd");
                    if(destroyOnEnd!=null&&(bool)destroyOnEnd.GetValue(behaviour))UnityEngine.Object.DestroyImmediate(behaviour);
                    else{ FieldInfo timeMax=behaviour.GetType().GetField("timeMax"); if(timeMax!=null)timeMax.SetValue(behaviour,.15f);}
                }
            }
            // Find returns null if a child is missing, and the next call would then throw. The FX
            // child and its ScaledOnImpact child are both forced active and reset.
            Transform ground=GroundZoneProjectile.transform.Find("FX");
            ground.gameObject.SetActive(true); ground.localPosition=Vector3.zero; ground.localRotation=Quaternion.identity;
            Transform scaled=ground.Find("ScaledOnImpact"); scaled.gameObject.SetActive(true); scaled.localScale=Vector3.one;
            // Scale the visual so the pool mesh covers a 6 m radius.
            Transform pool=scaled.Find("TeamAreaIndicator, GroundOnly/Mesh"); pool.localScale=Vector3.one;
            Bounds meshBounds=pool.GetComponent<MeshFilter>().sharedMesh.bounds;
            // If the pool mesh extends 2 m on x and 1.5 m on z, the scale is 6 / 2 = 3. The 0.1
            // floor stops a flat mesh from causing division by zero, which caps the scale at 60.
            float scaleMultiplier=6f/Mathf.Max(.1f,Mathf.Max(meshBounds.extents.x,meshBounds.extents.z));
            // Scales x and z to the 6 m radius, and y to 0.6.
            ground.localScale=new Vector3(scaleMultiplier,.6f,scaleMultiplier);
            foreach (Light childLight in GroundZoneProjectile.GetComponentsInChildren<Light>(true)){ childLight.intensity=1f; childLight.range=9f; }
            // A proc coefficient of zero on the ground zone's damage.
            controller=GroundZoneProjectile.GetComponent<ProjectileController>(); controller.allowPrediction=false; controller.procCoefficient=0f;
            GroundZoneProjectile.GetComponent<ProjectileDamage>().damageType=DamageType.Generic;
            // The zone's effect comes from the added CorruptGroundZone component.
            GroundZoneProjectile.AddComponent<CorruptGroundZone>(); ContentAddition.AddProjectile(GroundZoneProjectile);
            PolishedEffects.Replace(GroundZoneProjectile,2);
        }
    }
}
