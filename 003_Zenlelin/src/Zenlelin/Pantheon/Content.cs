/*
 * Builds playable survivor content for each enabled hero spec by cloning the Merc body prefab,
 * stripping its skills and expansion requirement, then setting stats, capsule, state machines,
 * four skill families and a passive. Body, skill defs and survivor def are registered through
 * R2API and kept in internal static dictionaries keyed by hero id or skill id. The
 * character-select display reuses the hero's configured body model, copied and stripped to visual
 * components. Build needs an Enabled entry for every hero in KitCatalog.Heroes, and repeated calls
 * would throw on the duplicate dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Zenlelin.Pantheon;

internal static class Content
{
    /// <summary>
    /// Read with the indexer in Build, so a hero with no entry throws KeyNotFoundException instead
    /// of being skipped.
    /// </summary>
    internal static readonly Dictionary<HeroId, bool> Enabled = new();
    internal static readonly Dictionary<HeroId, GameObject> Bodies = new();
    internal static readonly Dictionary<HeroId, SurvivorDef> Survivors = new();
    /// <summary>
    /// Keyed by SkillSpec.Id across all heroes, so two specs sharing an Id make BuildSkill throw on
    /// Add.
    /// </summary>
    internal static readonly Dictionary<int, SkillDef> Skills = new();

    /// <summary>
    /// Private GenericSkill field that BuildHero writes through reflection to attach each new slot
    /// to its family.
    /// </summary>
    static readonly FieldInfo Family = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static T Load<T>(string path) where T : UnityEngine.Object
    {
        // Blocks until the addressable load finishes; the Unity truthiness check turns a failed
        // load into an exception naming the path.
        var asset = Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
        if (!asset)
            throw new InvalidOperationException("Missing native asset " + path);
        return asset;
    }

    internal static string Token(HeroSpec h, string suffix)
        => "ZENLELIN_PANTHEON_" + h.Id.ToString().ToUpperInvariant() + "_" + suffix;

    internal static void Build()
    {
        foreach (var hero in KitCatalog.Heroes)
            if (Enabled[hero.Id])
                BuildHero(hero);
    }

    static void BuildHero(HeroSpec hero)
    {
        var body = PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Merc/MercBody.prefab"), "ZenlelinPantheon" + hero.Id + "Body", true);
        var claimed = body.GetComponent<ExpansionRequirementComponent>();
        // Removing the component keeps the copied Merc expansion requirement from gating the new
        // survivor.
        if (claimed) UnityEngine.Object.DestroyImmediate(claimed);
        // Merc's own skills are destroyed so that only the four GenericSkills added below remain
        // on the body.
        foreach (var skill in body.GetComponents<GenericSkill>())
            UnityEngine.Object.DestroyImmediate(skill);

        var stats = body.GetComponent<CharacterBody>();
        stats.baseNameToken = Token(hero, "NAME");
        stats.subtitleNameToken = Token(hero, "SUBTITLE");
        stats.dontCull = true;
        stats.skinIndex = 0u;
        stats.baseMaxHealth = hero.HP;
        // Health grows by 30% of base per level, so HP 110 gives 33 more each level.
        stats.levelMaxHealth = hero.HP * 0.3f;
        stats.baseRegen = 1.5f;
        stats.levelRegen = 0.3f;
        stats.baseDamage = 12f;
        // Damage starts at 12 and gains 20% of that, 2.4, per level.
        stats.levelDamage = 12f * .2f;
        stats.baseArmor = hero.Armor;
        stats.levelArmor = 0f;
        stats.baseMoveSpeed = hero.MoveSpeed;
        stats.baseJumpCount = 1;
        stats.bodyColor = Icons.ColorFor(hero.Id);

        var collider = body.GetComponent<CapsuleCollider>();
        collider.radius = .55f; collider.height = 2.5f; collider.center = Vector3.zero;
        var motor = body.GetComponent<KinematicCharacterMotor>();
        motor.Capsule = collider;
        // The motor keeps its own capsule size, so it is set to the same radius and height as the
        // collider, with zero vertical offset.
        motor.SetCapsuleDimensions(.55f, 2.5f, 0f);

        foreach (var machine in body.GetComponents<EntityStateMachine>())
        {
            // The Body machine keeps its initial state and only gets GenericCharacterMain as its
            // main state; every other machine starts and rests in Idle.
            if (machine.customName == "Body")
            {
                machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            }
            else
            {
                machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            }
        }
        body.AddComponent<PantheonIdentity>().Hero = hero.Id;
        Combat.Attach(body, hero.Id);

        var locator = body.GetComponent<SkillLocator>();
        var slots = new GenericSkill[4];
        for (int slot = 0; slot < 4; slot++)
        {
            // Specs for this slot are sorted by Variant, so the lowest variant becomes the
            // family's default; a slot with no specs gets a family with no variants.
            var specs = hero.Skills.Where(s => s.Slot == slot).OrderBy(s => s.Variant).ToArray();
            var skillDefs = specs.Select(s => BuildSkill(hero, s)).ToArray();
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Pantheon" + hero.Id + slot;
            family.variants = skillDefs.Select((d, i) => new SkillFamily.Variant
            {
                skillDef = d,
                unlockableDef = i > 0 && Plugin.RequireAchievements.Value ? Progression.For(specs[i].Id) : null,
                viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false, null)
            }).ToArray();
            ContentAddition.AddSkillFamily(family);
            slots[slot] = body.AddComponent<GenericSkill>();
            // Slot index maps to the skill name, 0 Primary through 3 Special, matching the locator
            // assignments below.
            slots[slot].skillName = new[] { "Primary", "Secondary", "Utility", "Special" }[slot];
            Family.SetValue(slots[slot], family);
        }
        locator.primary = slots[0];
        locator.secondary = slots[1];
        locator.utility = slots[2];
        locator.special = slots[3];
        locator.passiveSkill = new SkillLocator.PassiveSkill
        {
            enabled = true,
            skillNameToken = Token(hero, "PASSIVE"),
            skillDescriptionToken = Token(hero, "PASSIVE_DESC"),
            icon = Icons.Load(hero.Key + "-passive")
        };
        LanguageAPI.Add(Token(hero, "PASSIVE"), hero.PassiveName);
        LanguageAPI.Add(Token(hero, "PASSIVE_DESC"), hero.PassiveDescription);
        // The portrait uses the texture behind the loaded sprite.
        stats.portraitIcon = Icons.Load(hero.Key + "-portrait").texture;

        var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        Models.Apply(model, hero);
        // Add throws if the hero id was already built.
        Bodies.Add(hero.Id, body);
        ContentAddition.AddBody(body);

        var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.name = "ZenlelinPantheon" + hero.Id;
        survivor.bodyPrefab = body;
        // The display clone is created without network registration.
        survivor.displayPrefab = PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Merc/MercDisplay.prefab"), "Pantheon" + hero.Id + "Display", false);
        BuildDisplay(survivor, hero, model);
        survivor.primaryColor = stats.bodyColor;
        survivor.displayNameToken = stats.baseNameToken;
        survivor.descriptionToken = Token(hero, "DESCRIPTION");
        survivor.outroFlavorToken = Token(hero, "OUTRO");
        survivor.mainEndingEscapeFailureFlavorToken = Token(hero, "FAILURE");
        // Sort position is 30 plus the enum's numeric value, so heroes keep their id order in the
        // survivor list.
        survivor.desiredSortPosition = 30 + (int)hero.Id;
        ContentAddition.AddSurvivorDef(survivor);
        Survivors.Add(hero.Id, survivor);
        LanguageAPI.Add(stats.baseNameToken, hero.Name);
        LanguageAPI.Add(stats.subtitleNameToken, hero.Subtitle);
        LanguageAPI.Add(survivor.descriptionToken, hero.Description + "\n\nZenlelin's Pantheon");
        LanguageAPI.Add(survivor.outroFlavorToken, "...and so " + hero.Name + " returned, carrying another world's scars.");
        LanguageAPI.Add(survivor.mainEndingEscapeFailureFlavorToken, "...and so the legend remained on Petrichor V.");
    }

    static SkillDef BuildSkill(HeroSpec h, SkillSpec s)
    {
        var skill = ScriptableObject.CreateInstance<SkillDef>();
        skill.name = skill.skillName = "Zenlelin.Pantheon." + h.Id + "." + s.Key;
        skill.skillNameToken = Token(h, "SKILL_" + s.Id);
        skill.skillDescriptionToken = skill.skillNameToken + "_DESC";
        LanguageAPI.Add(skill.skillNameToken, s.Name);
        LanguageAPI.Add(skill.skillDescriptionToken, s.Description);
        skill.activationState = new SerializableEntityStateType(s.StateType);
        // Utility skills (slot 2) run on the Body state machine, and all others run on Weapon.
        skill.activationStateMachineName = s.Slot == 2 ? "Body" : "Weapon";
        // Utility gets PrioritySkill, primary Any and the rest Skill.
        skill.interruptPriority = s.Slot == 2 ? InterruptPriority.PrioritySkill : s.Slot == 0 ? InterruptPriority.Any : InterruptPriority.Skill;
        skill.baseRechargeInterval = s.Cooldown;
        // Each skill holds one charge and spends it per use.
        skill.baseMaxStock = skill.rechargeStock = skill.requiredStock = skill.stockToConsume = 1;
        skill.fullRestockOnAssign = true;
        skill.resetCooldownTimerOnUse = true;
        // Only utility cooldowns wait until the skill's state ends before counting down.
        skill.beginSkillCooldownOnSkillEnd = s.Slot == 2;
        skill.cancelSprintingOnActivation = true;
        skill.isCombatSkill = true;
        // Only the primary can be held to repeat; other slots need a fresh key press.
        skill.mustKeyPress = s.Slot != 0;
        // Icon names follow key-slot-variant, so slot 1 variant 0 of key void loads void-1-0.
        skill.icon = Icons.Load(h.Key + "-" + s.Slot + "-" + s.Variant);
        ContentAddition.AddSkillDef(skill);
        Skills.Add(s.Id, skill);
        return skill;
    }

    static void BuildDisplay(SurvivorDef survivor, HeroSpec hero, GameObject source)
    {
        // Merc's own display model is removed before the hero's model is inserted.
        UnityEngine.Object.DestroyImmediate(survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject);
        survivor.displayPrefab.transform.localScale = Vector3.one;

        var visual = PrefabAPI.InstantiateClone(source, "Pantheon" + hero.Id + "Selection", false);
        visual.transform.SetParent(survivor.displayPrefab.transform, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;
        // The display copy has no CharacterBody to drive it, so the model's body link is cleared.
        visual.GetComponent<CharacterModel>().body = null;

        // The hero keyed void is shrunk to 0.56 scale, turned 15 degrees and shifted 0.48 along x.
        if (hero.Key == "void")
        {
            visual.transform.localScale = Vector3.one * .56f;
            visual.transform.localRotation = Quaternion.Euler(0f, -15f, 0f);
            visual.transform.localPosition = new Vector3(.48f, 0f, 0f);
        }

        // Only model, skin, locator, identity and motion components and any type named
        // AnimationEvents survive; all other behaviours are destroyed.
        foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(behaviour is CharacterModel or ModelSkinController or ChildLocator or ModelIdentity or ModelMotion) &&
                behaviour.GetType().Name != "AnimationEvents")
                UnityEngine.Object.DestroyImmediate(behaviour);
        // Colliders, joints and rigidbodies are removed so the menu copy has no physics.
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(collider);
        foreach (var joint in visual.GetComponentsInChildren<Joint>(true))
            UnityEngine.Object.DestroyImmediate(joint);
        foreach (var body in visual.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(body);
        foreach (var light in visual.GetComponentsInChildren<Light>(true))
            light.enabled = false;
        // Marks the display copy's ModelMotion as a display instance before the hero's skin is
        // applied.
        visual.GetComponent<ModelMotion>().Display = true;
        Models.AssignSkin(visual, hero);
    }
}
