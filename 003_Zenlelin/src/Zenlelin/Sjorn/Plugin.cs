/*
 * Builds and registers the Sjorn survivor. Initialize stores the logger, runs Content.Build, then
 * SjornProgression.Install; OnDestroy undoes the progression and combat hooks. Content.Build
 * registers the entity states, builds buffs and progression, then clones the Merc body and strips
 * its skills. It applies Sjorn's stats, creates twelve SkillDefs from parallel arrays, and groups
 * them three per slot into four families. Finally it applies the model and registers the body and
 * survivor with a selection display. States, Names, Cooldowns and Descriptions are read by the
 * same index, so they must stay twelve long and in the same order.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Zenlelin.Sjorn;

/// <summary>
/// Initialize is not called by Unity; it must be invoked by whatever creates this component. Log is
/// static and shared by all code that logs.
/// </summary>
public sealed class Plugin : MonoBehaviour {
    public const string Guid="com.Zenlelin.Sjorn", Version="0.1.0";
    internal static BepInEx.Logging.ManualLogSource Log;
    internal void Initialize(BepInEx.Logging.ManualLogSource logger){Log=logger;Content.Build();SjornProgression.Install();logger.LogInfo("Sjorn Halbrek: twelve skills, native landing shockwave and source-preserving dwarf rig.");}
    /// <summary>
    /// Unhooks SjornProgression, then removes Combat's stat hook.
    /// </summary>
    void OnDestroy() { SjornProgression.Dispose(); Combat.Dispose(); }
}

internal static class Content {
    /// <summary>
    /// Build fills this at index i. Family reads it at slot*3+i, so every entry must be set before
    /// any Family call.
    /// </summary>
    internal static readonly SkillDef[] Skills=new SkillDef[12];
    /// <summary>
    /// The order defines each skill index: 0 to 2 primary, 3 to 5 the brews, 6 to 8 the rolls, and
    /// 9 to 11 special.
    /// </summary>
    internal static readonly System.Type[] States={typeof(IronCircle),typeof(GrudgeSplitter),typeof(TempestHew),typeof(Hearthbrew),typeof(GraniteStout),typeof(BerserkerDraught),typeof(CaskRoll),typeof(IronboundRoll),typeof(AvalancheRoll),typeof(Skybreaker),typeof(CometBound),typeof(Faultline)};
    internal static readonly string[] Names={"Iron Circle","Grudge Splitter","Tempest Hew","Hearthbrew","Granite Stout","Berserker Draught","Cask Roll","Ironbound Roll","Avalanche Roll","Skybreaker","Comet Bound","Faultline"};
    /// <summary>
    /// Cooldowns are in seconds. The primaries have 0 and recur by being held.
    /// </summary>
    internal static readonly float[] Cooldowns={0,0,0,12,16,14,8,10,10,14,18,20};
    internal static readonly string[] Descriptions={"Sweep your axe in a full circle for <style=cIsDamage>360% damage</style> within <style=cIsUtility>4.5 m</style>. Hold to swing every <style=cIsUtility>0.9 seconds</style>, scaling with attack speed.","Commit to a heavy overhead chop for <style=cIsDamage>650% damage</style> in a narrow frontal arc within <style=cIsUtility>5 m</style>. Hold to swing every <style=cIsUtility>1.3 seconds</style>, scaling with attack speed.","Spin through three circular cuts for <style=cIsDamage>3 x 120% damage</style> within <style=cIsUtility>3.5 m</style>. Each cut has <style=cIsUtility>0.5 proc coefficient</style>. Hold for repeated <style=cIsUtility>1.1-second</style> combinations, scaling with attack speed.","Drink for <style=cIsUtility>4 seconds</style> of <style=cIsDamage>+40% damage</style>, <style=cIsUtility>+30% movement speed and +40 armor</style>. Replaces other brews; refreshes without stacking.","Drink to heal <style=cIsHealing>12% maximum health</style> and gain <style=cIsUtility>100 armor for 4 seconds</style>. Healing respects healing modifiers. Replaces other brews; refreshes without stacking.","Drink for <style=cIsUtility>4 seconds</style> of <style=cIsDamage>+60% attack speed</style>, <style=cIsUtility>+20% movement speed</style> and <style=cDeath>-20 armor</style>. Replaces other brews; refreshes without stacking.","Roll <style=cIsUtility>14 m</style> in your movement direction, dealing <style=cIsDamage>400% damage</style> once to each enemy crossed. Stops at terrain. Uses facing direction while stationary.","Brace and roll <style=cIsUtility>10 m</style>, dealing <style=cIsDamage>250% damage</style> once per enemy and gaining <style=cIsUtility>80 armor during the roll</style>. Stops at terrain.","Risk a fast <style=cIsUtility>18 m</style> roll for <style=cIsDamage>600% damage</style> once per enemy, with <style=cDeath>-30 armor during the roll</style>. Stops at terrain.","Launch upward toward a <style=cIsUtility>10 m apex</style>, striking enemies within <style=cIsUtility>5 m</style> for <style=cIsDamage>300% damage</style>. Your landing triggers Stonefall if the actual fall exceeds 6 m. Ceilings can shorten the jump.","Leap toward a <style=cIsUtility>12 m apex</style> with forward momentum, dealing <style=cIsDamage>250% damage</style> within <style=cIsUtility>4 m</style> at takeoff. Your landing triggers Stonefall after an actual fall over 6 m. Ceilings can shorten the leap.","Plant your feet and fracture the ground within <style=cIsUtility>10 m</style> with <style=cIsDamage>six pulses of 180% damage over 3 seconds</style>. Each pulse slows enemies by <style=cIsUtility>50% for 1 second</style> and has <style=cIsUtility>0.3 proc coefficient</style>. Requires grounded activation; interruption ends remaining pulses. No launch."};
    internal static GameObject Body; internal static SurvivorDef Survivor;
    /// <summary>
    /// Loads synchronously and throws when the asset is missing, so a bad address fails the build
    /// instead of producing a null.
    /// </summary>
    internal static T Load<T>(string address)where T:Object{var asset=Addressables.LoadAssetAsync<T>(address).WaitForCompletion();if(!asset)throw new System.InvalidOperationException("Missing Sjorn asset "+address);return asset;}
    internal static void Build() {
        // SjornProgression.Build runs here, before Family calls SjornProgression.GetUnlock for the
        // variants.
        foreach(var s in States)ContentAddition.AddEntityState(s,out _);Combat.Build();SjornProgression.Build();
        // The true argument makes the clone a network-registered prefab.
        Body=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Merc/MercBody.prefab"),"ZenlelinSjornBody",true);
        // Every GenericSkill inherited from Merc is removed so that only the four slots added by
        // Family remain.
        var expansion=Body.GetComponent<RoR2.ExpansionManagement.ExpansionRequirementComponent>();if(expansion)Object.DestroyImmediate(expansion);foreach(var s in Body.GetComponents<GenericSkill>())Object.DestroyImmediate(s);
        // IgnoreFallDamage matches the passive's no-fall-damage text.
        var body=Body.GetComponent<CharacterBody>();body.baseNameToken="ZENLELIN_SJORN_NAME";body.subtitleNameToken="ZENLELIN_SJORN_SUBTITLE";body.bodyColor=new(.85f,.48f,.16f);body.baseMaxHealth=120;body.levelMaxHealth=36;body.baseArmor=20;body.baseMoveSpeed=7;body.baseDamage=12;body.levelDamage=2.4f;body.baseJumpCount=1;body.dontCull=true;body.skinIndex=0;body.bodyFlags|=CharacterBody.BodyFlags.IgnoreFallDamage;body.portraitIcon=SkillIcons.Load("portrait").texture;
        // The same radius of 0.55 and height of 2.5 are applied to both the collider and the
        // motor's capsule so they agree.
        Body.AddComponent<SjornController>();var capsule=Body.GetComponent<CapsuleCollider>();if(capsule){capsule.height=2.5f;capsule.center=Vector3.zero;capsule.radius=.55f;}var motor=Body.GetComponent<CharacterMotor>();if(motor&&motor.Motor)motor.Motor.SetCapsuleDimensions(.55f,2.5f,0);
        // Every state machine except "Body" idles by default. Skills then run on either "Weapon"
        // or "Body", chosen per index below.
        foreach(var machine in Body.GetComponents<EntityStateMachine>()) if(machine.customName!="Body")machine.initialStateType=machine.mainStateType=new(typeof(EntityStates.Idle));
        for(int i=0;i<Skills.Length;i++)
        {
            // Only index 11, Faultline, uses the grounded skill def, matching its
            // grounded-activation description.
            var definition=i==11?ScriptableObject.CreateInstance<GroundedSjornSkillDef>():ScriptableObject.CreateInstance<SkillDef>();
            // Indices 6 and up run on "Body" and start their cooldown when the skill ends. Index 3
            // and up need a fresh key press, while primaries repeat when held. Interrupt priority
            // is Any for 0 to 2, Skill for 3 to 5 and PrioritySkill for 6 to 11. Each skill has a
            // single stock.
            definition.name=definition.skillName="ZenlelinSjornSkill"+i;definition.skillNameToken="ZENLELIN_SJORN_SKILL_"+i;definition.skillDescriptionToken=definition.skillNameToken+"_DESC";LanguageAPI.Add(definition.skillNameToken,Names[i]);LanguageAPI.Add(definition.skillDescriptionToken,Descriptions[i]);definition.activationState=new(States[i]);definition.activationStateMachineName=i>=6?"Body":"Weapon";definition.baseRechargeInterval=Cooldowns[i];definition.stockToConsume=definition.requiredStock=definition.rechargeStock=definition.baseMaxStock=1;definition.fullRestockOnAssign=definition.resetCooldownTimerOnUse=true;definition.beginSkillCooldownOnSkillEnd=i>=6;definition.mustKeyPress=i>=3;definition.interruptPriority=i<3?EntityStates.InterruptPriority.Any:i>=6?EntityStates.InterruptPriority.PrioritySkill:EntityStates.InterruptPriority.Skill;definition.cancelSprintingOnActivation=true;definition.isCombatSkill=true;definition.icon=SkillIcons.Load("skill-"+i);ContentAddition.AddSkillDef(definition);Skills[i]=definition;
        }
        // Family slots 0 to 3 map to primary, secondary, utility and special, which covers the
        // twelve skills at three per slot.
        var locator=Body.GetComponent<SkillLocator>();locator.primary=Family(0,"Primary");locator.secondary=Family(1,"Secondary");locator.utility=Family(2,"Utility");locator.special=Family(3,"Special");locator.passiveSkill=new SkillLocator.PassiveSkill{enabled=true,skillNameToken="ZENLELIN_SJORN_PASSIVE",skillDescriptionToken="ZENLELIN_SJORN_PASSIVE_DESC",icon=SkillIcons.Load("passive")};
        LanguageAPI.Add(locator.passiveSkill.skillNameToken,"Stonefall");LanguageAPI.Add(locator.passiveSkill.skillDescriptionToken,"Take <style=cIsUtility>no fall damage</style>. After falling <style=cIsUtility>more than 6 m from your actual airborne apex</style>, land with a <style=cIsDamage>600% damage</style> shockwave within <style=cIsUtility>12 m</style> (0.5 proc coefficient). Once per landing. Teleports and spawning do not count.");
        // The model is adjusted before AddBody, so the registered body carries Sjorn's rig.
        SjornModel.Apply(Body.GetComponent<ModelLocator>().modelTransform.gameObject);ContentAddition.AddBody(Body);
        // BuildDisplay runs before AddSurvivorDef, so displayPrefab is set when the survivor is
        // registered.
        Survivor=ScriptableObject.CreateInstance<SurvivorDef>();Survivor.name="ZenlelinSjorn";Survivor.bodyPrefab=Body;Survivor.primaryColor=body.bodyColor;Survivor.displayNameToken=body.baseNameToken;Survivor.descriptionToken="ZENLELIN_SJORN_DESCRIPTION";Survivor.outroFlavorToken="ZENLELIN_SJORN_OUTRO";Survivor.mainEndingEscapeFailureFlavorToken="ZENLELIN_SJORN_FAILURE";Survivor.desiredSortPosition=30;Survivor.hidden=false;BuildDisplay();ContentAddition.AddSurvivorDef(Survivor);
        LanguageAPI.Add(body.baseNameToken,"Sjorn Halbrek");LanguageAPI.Add(body.subtitleNameToken,"The Unbroken Cask");LanguageAPI.Add(Survivor.descriptionToken,"A dwarven barbarian whose axe clears a circle and whose landings shatter stone. Choose a brew for offense, defense or reckless speed; roll through enemies and launch above them to turn height into a shockwave.\n\nBy Zenlelin.");LanguageAPI.Add(Survivor.outroFlavorToken,"...and so he left, with a thirst no world could quench.");LanguageAPI.Add(Survivor.mainEndingEscapeFailureFlavorToken,"...and so he vanished, a final thunder beneath the stone.");
    }
    /// <summary>
    /// Variant i of a slot uses skill slot*3+i; slot 2, for example, gives 6, 7 and 8. The first
    /// variant has no unlock, and the other two take one from SjornProgression. The family is set
    /// through the non-public _skillFamily field by reflection, and the new GenericSkill is named
    /// after the slot.
    /// </summary>
    static GenericSkill Family(int slot,string name){var family=ScriptableObject.CreateInstance<SkillFamily>();family.name="ZenlelinSjorn"+name+"Family";family.variants=new SkillFamily.Variant[3];for(int i=0;i<3;i++){int index=slot*3+i;family.variants[i]=new(){skillDef=Skills[index],unlockableDef=i==0?null:SjornProgression.GetUnlock(index),viewableNode=new ViewablesCatalog.Node(Skills[index].skillNameToken,false)};}ContentAddition.AddSkillFamily(family);var skill=Body.AddComponent<GenericSkill>();skill.skillName=name;typeof(GenericSkill).GetField("_skillFamily",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(skill,family);return skill;}
    /// <summary>
    /// The Merc display is cloned without network registration and its own CharacterModel object is
    /// deleted. A copy of Sjorn's body model is then parented in with an offset, a 22-degree turn
    /// and 0.9 scale. Its body link is cleared, and its colliders, joints and rigidbodies are
    /// stripped so it stays a static menu model.
    /// </summary>
    static void BuildDisplay(){Survivor.displayPrefab=PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Merc/MercDisplay.prefab"),"ZenlelinSjornDisplay",false);Object.DestroyImmediate(Survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject);var model=PrefabAPI.InstantiateClone(Body.GetComponent<ModelLocator>().modelTransform.gameObject,"SjornSelectionModel",false);model.transform.SetParent(Survivor.displayPrefab.transform,false);model.transform.localPosition=new(-.22f,0,0);model.transform.localRotation=Quaternion.Euler(0,22,0);model.transform.localScale=Vector3.one*.9f;model.GetComponent<CharacterModel>().body=null;foreach(var c in model.GetComponentsInChildren<Collider>(true))Object.DestroyImmediate(c);foreach(var j in model.GetComponentsInChildren<Joint>(true))Object.DestroyImmediate(j);foreach(var r in model.GetComponentsInChildren<Rigidbody>(true))Object.DestroyImmediate(r);SjornModel.SetDisplay(model);}
}
