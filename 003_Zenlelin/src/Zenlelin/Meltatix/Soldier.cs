/*
 * Builds the networked soldier prefabs and tracks their state. LegionContent.Build clones the
 * mod's own body and strips its player-only parts. It sets stats from LegionTuning, shrinks the
 * model, and adds a spear hitbox and skill. It then pairs the body with a master whose AI thrusts,
 * closes in, or follows the leader. LegionStatus is a server-written summary of the legion that
 * clients read over the network, and LegionAudio rate-limits the soldiers' sounds.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Zenlelin.Pantheon;
namespace Zenlelin.Meltatix
{
public static class LegionContent
{
    public static GameObject SoldierBody { get; private set; }
    public static GameObject SoldierMaster { get; private set; }
    public static GameObject TransitionEffect { get; private set; }
    /// <summary>
    /// The skill family is stored in a non-public field, so the primary slot added later is filled
    /// through this reflected field.
    /// </summary>
    static readonly FieldInfo SkillFamilyField=typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic);

    public static void Build()
    {
        // Returns early once the body exists, so repeated calls do not register the states, effect
        // and prefabs twice.
        if (SoldierBody) return;
        ContentAddition.AddEntityState<LegionCall>(out _);
        ContentAddition.AddEntityState<SoldierThrust>(out _);
        // The teleport burst is cloned as a local-only effect. Its sound names are cleared and any
        // AkEvent scripts are disabled, found by type name, so it plays without sound.
        var boom = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/TeleportOutBoom");
        if (boom)
        {
            TransitionEffect = PrefabAPI.InstantiateClone(boom, "ZenlelinMeltatixLegionTransition", false);
            EffectComponent[] effects = TransitionEffect.GetComponentsInChildren<EffectComponent>(true);
            for (int i=0;i<effects.Length;i++) effects[i].soundName="";
            MonoBehaviour[] scripts = TransitionEffect.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i=0;i<scripts.Length;i++) { MonoBehaviour script=scripts[i]; if (script.GetType().Name=="AkEvent") script.enabled=false; }
            ContentAddition.AddEffect(TransitionEffect);
        }

        SoldierBody = PrefabAPI.InstantiateClone(Content.Body, "ZenlelinMeltatixSoldierBody", true);
        // These steps strip everything that belongs to the player character: the roster, the
        // status, the settings sync and progress behaviours, shields and every GenericSkill.
        foreach (LegionRoster roster in SoldierBody.GetComponents<LegionRoster>()) UnityEngine.Object.DestroyImmediate(roster);
        foreach (LegionStatus status in SoldierBody.GetComponents<LegionStatus>()) UnityEngine.Object.DestroyImmediate(status);
        foreach (NetworkBehaviour behaviour in SoldierBody.GetComponents<NetworkBehaviour>()) { string typeName=behaviour.GetType().Name; if (typeName=="MeltatixSettingsSync"||typeName=="MeltatixProgress") UnityEngine.Object.DestroyImmediate(behaviour); }
        foreach (ShieldController shield in SoldierBody.GetComponents<ShieldController>()) UnityEngine.Object.DestroyImmediate(shield);
        foreach (GenericSkill skill in SoldierBody.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);

        SkillLocator sk = SoldierBody.GetComponent<SkillLocator>();
        // Clears the locator's references to the skills just destroyed. Only primary gets a new
        // skill further down.
        sk.primary=sk.secondary=sk.utility=sk.special=null;
        sk.passiveSkill=default(SkillLocator.PassiveSkill);
        CharacterBody b = SoldierBody.GetComponent<CharacterBody>();
        b.baseNameToken="ZENLELIN_MELTATIX_SOLDIER_NAME"; LanguageAPI.Add(b.baseNameToken,"Meltatix Legionnaire"); b.subtitleNameToken="";
        // Stats are copied from LegionTuning once, when the prefab is built.
        b.baseMaxHealth=LegionTuning.Health.Value; b.levelMaxHealth=LegionTuning.HealthPerLevel.Value; b.baseDamage=LegionTuning.Damage.Value; b.levelDamage=LegionTuning.DamagePerLevel.Value;
        b.baseRegen=b.levelRegen=0; b.baseCrit=0; b.baseAttackSpeed=1; b.levelAttackSpeed=0; b.baseMoveSpeed=LegionTuning.MoveSpeed.Value; b.baseArmor=LegionTuning.Armor.Value; b.levelArmor=0; b.baseJumpCount=1;
        b.bodyFlags &= ~(CharacterBody.BodyFlags.HasBackstabPassive|CharacterBody.BodyFlags.IgnoreItemUpdates); b.preferredPodPrefab=null;
        b.gameObject.AddComponent<MeltatixSoldier>();

        // The model is shrunk to 0.45. The collider, the motor capsule and the model base are
        // scaled by the same factor, so a capsule height of 2 becomes 0.9.
        ModelLocator model=SoldierBody.GetComponent<ModelLocator>(); Transform root=model.modelTransform; const float scale=0.45f; root.localScale*=scale;
        MeltatixModel.ConfigureSoldier(root.gameObject);
        CapsuleCollider capsule=SoldierBody.GetComponent<CapsuleCollider>();
        // The kinematic motor keeps its own capsule size, so it is reset to match the scaled
        // collider.
        if (capsule) { capsule.radius*=scale; capsule.height*=scale; capsule.center*=scale; var motor=SoldierBody.GetComponent<KinematicCharacterController.KinematicCharacterMotor>(); if (motor) { motor.Capsule=capsule; motor.SetCapsuleDimensions(capsule.radius,capsule.height,capsule.center.y);} }
        if (model.modelBaseTransform) model.modelBaseTransform.localPosition*=scale;

        // The state machine named Body starts in and returns to GenericCharacterMain; every other
        // machine idles.
        foreach (EntityStateMachine machine in SoldierBody.GetComponents<EntityStateMachine>()) machine.initialStateType=machine.mainStateType=new SerializableEntityStateType(machine.customName=="Body"?typeof(GenericCharacterMain):typeof(Idle));
        // The hitbox is a child of the unscaled body root. As a unit box scaled to 0.8 by 1.4 by
        // 2.8 and centred 1.4 ahead, it reaches from the body to 2.8 in front, just past the 2.65
        // thrust range.
        GameObject contact=new GameObject("MeltatixSpearContact"); contact.transform.SetParent(SoldierBody.transform,false); contact.transform.localPosition=new Vector3(0,.55f,1.4f); contact.transform.localScale=new Vector3(.8f,1.4f,2.8f); contact.layer=LayerIndex.projectile.intVal;
        HitBoxGroup group=SoldierBody.AddComponent<HitBoxGroup>(); group.groupName="MeltatixSpear"; group.hitBoxes=new[]{contact.AddComponent<HitBox>()};
        SkillDef spear=ScriptableObject.CreateInstance<SkillDef>(); spear.name=spear.skillName="MeltatixLegionSpear"; spear.skillNameToken="ZENLELIN_MELTATIX_SPEAR_NAME"; spear.skillDescriptionToken="ZENLELIN_MELTATIX_SPEAR_DESCRIPTION"; LanguageAPI.Add(spear.skillNameToken,"Spear Thrust");LanguageAPI.Add(spear.skillDescriptionToken,"Thrust a spear into a nearby enemy.");
        spear.activationState=new SerializableEntityStateType(typeof(SoldierThrust));
        spear.activationStateMachineName="Weapon";
        // With no recharge, one stock, Any interrupt priority and no key-press requirement, a held
        // button fires again as soon as the previous thrust ends.
        spear.interruptPriority=InterruptPriority.Any; spear.baseRechargeInterval=0;
        spear.stockToConsume=spear.requiredStock=spear.rechargeStock=spear.baseMaxStock=1;
        spear.fullRestockOnAssign=true;spear.resetCooldownTimerOnUse=true;spear.isCombatSkill=true;spear.mustKeyPress=false;
        ContentAddition.AddSkillDef(spear);

        SkillFamily family=ScriptableObject.CreateInstance<SkillFamily>(); family.name="MeltatixSoldierPrimaryFamily";
        family.variants=new[]{new SkillFamily.Variant{skillDef=spear,viewableNode=new ViewablesCatalog.Node(spear.skillNameToken,false,null)}};
        ContentAddition.AddSkillFamily(family);
        // The variant list holds one entry, so the primary slot always resolves to Spear Thrust.
        sk.primary=SoldierBody.AddComponent<GenericSkill>(); sk.primary.skillName="Primary"; SkillFamilyField.SetValue(sk.primary,family);

        ContentAddition.AddBody(SoldierBody);
        // The Commando monster master is cloned for its AI, and destroyOnBodyDeath is set so the
        // master goes away with its soldier.
        SoldierMaster = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster"), "ZenlelinMeltatixSoldierMaster", true);
        CharacterMaster master=SoldierMaster.GetComponent<CharacterMaster>(); master.bodyPrefab=SoldierBody; master.destroyOnBodyDeath=true;
        // The inherited ownership and skill drivers are removed so that only the three drivers
        // below remain, in this order.
        foreach (var ownership in SoldierMaster.GetComponents<RoR2.CharacterAI.AIOwnership>()) UnityEngine.Object.DestroyImmediate(ownership);
        foreach (var driver in SoldierMaster.GetComponents<RoR2.CharacterAI.AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
        // The drivers are added in this order and the AI picks the first that fits. At 2 m from an
        // enemy the soldier thrusts; at 10 m, if within FocusRange, it chases; otherwise it
        // follows its leader once more than 0.8 m away. The 2.55 to 2.65 overlap goes to the
        // thrust.
        Driver("Spear thrust",SkillSlot.Primary,0,2.6499999f,RoR2.CharacterAI.AISkillDriver.TargetType.CurrentEnemy,RoR2.CharacterAI.AISkillDriver.MovementType.Stop);
        Driver("Close to spear range",SkillSlot.None,2.55f,LegionTuning.FocusRange.Value,RoR2.CharacterAI.AISkillDriver.TargetType.CurrentEnemy,RoR2.CharacterAI.AISkillDriver.MovementType.ChaseMoveTarget);
        Driver("Follow formation",SkillSlot.None,.8f,float.PositiveInfinity,RoR2.CharacterAI.AISkillDriver.TargetType.CurrentLeader,RoR2.CharacterAI.AISkillDriver.MovementType.ChaseMoveTarget);
        // fullVision and copyLeaderTarget let soldiers take the leader's target without finding it
        // themselves, and neverRetaliateFriendlies keeps friendly hits from turning them.
        RoR2.CharacterAI.BaseAI ai=SoldierMaster.GetComponent<RoR2.CharacterAI.BaseAI>(); ai.fullVision=true; ai.neverRetaliateFriendlies=true; ai.copyLeaderTarget=true; ai.aimVectorDampTime=.08f; ai.aimVectorMaxSpeed=360;
        SoldierMaster.AddComponent<SoldierOrders>(); ContentAddition.AddMaster(SoldierMaster);
    }
    /// <summary>
    /// Drivers that fire a skill require the skill ready, line of sight and aim confirmation, and
    /// do not sprint. Movement-only drivers skip those checks and sprint. The AI aims at the enemy
    /// when one is the target, and at the move target otherwise.
    /// </summary>
    static void Driver(string name,SkillSlot slot,float minimum,float maximum,RoR2.CharacterAI.AISkillDriver.TargetType target,RoR2.CharacterAI.AISkillDriver.MovementType movement)
    {
        RoR2.CharacterAI.AISkillDriver d=SoldierMaster.AddComponent<RoR2.CharacterAI.AISkillDriver>();
        d.customName=name;d.skillSlot=slot;d.requireSkillReady=slot!=SkillSlot.None;d.minDistance=minimum;d.maxDistance=maximum;
        d.selectionRequiresTargetLoS=slot!=SkillSlot.None;d.activationRequiresTargetLoS=slot!=SkillSlot.None;d.activationRequiresAimConfirmation=slot!=SkillSlot.None;
        d.moveTargetType=target;d.movementType=movement;d.moveInputScale=1;
        d.aimType=target==RoR2.CharacterAI.AISkillDriver.TargetType.CurrentEnemy?RoR2.CharacterAI.AISkillDriver.AimType.AtCurrentEnemy:RoR2.CharacterAI.AISkillDriver.AimType.AtMoveTarget;
        d.buttonPressType=RoR2.CharacterAI.AISkillDriver.ButtonPressType.Hold;d.shouldFireEquipment=false;d.shouldSprint=slot==SkillSlot.None;
    }
}
/// <summary>
/// Only the server changes the values, through Publish and Acknowledge. Clients receive them in
/// OnDeserialize at most every 0.2 seconds.
/// </summary>
public sealed class LegionStatus:NetworkBehaviour
{
    /// <summary>
    /// The countdown is stored as the remaining time plus the local time it arrived, so each
    /// machine counts it down on its own clock.
    /// </summary>
    float seconds, receivedAt; uint focusId;
    CharacterBody focus;
    public int ActiveCount { get; private set; }
    public int RecoveringCount { get; private set; }
    public uint Generation { get; private set; }
    public uint CommandSequence { get; private set; }
    public uint FocusCommands { get; private set; }
    public LegionCommand LastCommand { get; private set; }
    public uint SoldierHits { get; private set; }
    public uint SoldierKills { get; private set; }
    /// <summary>
    /// For example, 10 seconds received at time 100 reads 7 at time 103 and never drops below 0.
    /// </summary>
    public float RemainingSeconds => Mathf.Max(0,seconds-(Time.time-receivedAt));
    public CharacterBody FocusTarget
    {
        get
        {
            if (focusId==0) return null;
            // The cached body is looked up again by network id whenever it is missing or holds a
            // different id. The server and clients use their own lookup tables.
            if (!focus || focus.netId.Value!=focusId)
            {
                GameObject gameObject=NetworkServer.active?NetworkServer.FindLocalObject(new NetworkInstanceId(focusId)):ClientScene.FindLocalObject(new NetworkInstanceId(focusId));
                focus=gameObject?gameObject.GetComponent<CharacterBody>():null;
            }
            // A focus target that has died reads as null, although its id is still kept.
            return focus&&focus.healthComponent&&focus.healthComponent.alive?focus:null;
        }
    }
    internal void Publish(int count,float remaining,CharacterBody target,uint generation,int recovering,uint hits,uint kills)
    {
        if (!NetworkServer.active) return;
        uint nextFocus=target?(uint)target.netId.Value:0;
        // Identical values are skipped only while both the new and the stored timer are at zero,
        // so a running timer republishes on every call.
        if (count==ActiveCount&&recovering==RecoveringCount&&generation==Generation&&remaining<=0&&seconds<=0&&nextFocus==focusId&&hits==SoldierHits&&kills==SoldierKills) return;
        ActiveCount=count;RecoveringCount=recovering;Generation=generation;seconds=Mathf.Max(0,remaining);receivedAt=Time.time;focus=target;focusId=nextFocus;SoldierHits=hits;SoldierKills=kills;SetDirtyBit(1);
    }
    internal void Acknowledge(LegionCommand command)
    {
        if (!NetworkServer.active) return;
        // The sequence grows on every command, so clients can detect a repeat of the same command.
        LastCommand=command;CommandSequence++;if (command==LegionCommand.Focus) FocusCommands++;SetDirtyBit(1);
        PlayCommandCue(command);
    }
    void PlayCommandCue(LegionCommand command)
    {
        if (command==LegionCommand.Focus||command==LegionCommand.Regroup||command==LegionCommand.Summoned) LegionAudio.Command(gameObject);
    }
    public override float GetNetworkSendInterval()=>.2f;
    public override bool OnSerialize(NetworkWriter writer,bool initialState)
    {
        // The write order must match OnDeserialize field for field. The active and recovering
        // counts go out as single bytes.
        writer.Write((byte)ActiveCount);writer.Write((byte)RecoveringCount);writer.Write(RemainingSeconds);writer.Write(focusId);writer.Write(Generation);
        writer.Write(CommandSequence);writer.Write(FocusCommands);writer.Write((byte)LastCommand);writer.Write(SoldierHits);writer.Write(SoldierKills);return true;
    }
    public override void OnDeserialize(NetworkReader reader,bool initialState)
    {
        uint previousSequence=CommandSequence;
        // The remaining time is stamped with the local arrival time, so RemainingSeconds counts
        // down from the moment the update arrives.
        ActiveCount=reader.ReadByte();RecoveringCount=reader.ReadByte();seconds=reader.ReadSingle();receivedAt=Time.time;focusId=reader.ReadUInt32();Generation=reader.ReadUInt32();
        CommandSequence=reader.ReadUInt32();FocusCommands=reader.ReadUInt32();LastCommand=(LegionCommand)reader.ReadByte();SoldierHits=reader.ReadUInt32();SoldierKills=reader.ReadUInt32();
        // The cue plays only on pure clients, only for a changed sequence, and never on the
        // initial snapshot. The server already played it in Acknowledge.
        if (!initialState&&!NetworkServer.active&&previousSequence!=CommandSequence) PlayCommandCue(LastCommand);
    }
}
static class LegionAudio
{
    /// <summary>
    /// This cooldown is static and shared by all soldiers, so a whole legion attacking together
    /// makes at most one swing sound per AttackSoundInterval.
    /// </summary>
    static float nextAttack;
    internal static void Attack(GameObject source)
    {
        // Unscaled time keeps the limit working while the game's time scale is changed.
        if (!PresentationConfig.SoldierAudio.Value||Time.unscaledTime<nextAttack) return;
        nextAttack=Time.unscaledTime+LegionTuning.AttackSoundInterval.Value;
        FeedbackAudio.Play(source,"Play_merc_sword_swing",.12f,"impact");
    }
    static float nextCommand;
    internal static void Command(GameObject source)
    {
        // Command cues share a separate 0.35 second limit, so several commands in quick succession
        // play the sound once.
        if (Time.unscaledTime<nextCommand) return;
        nextCommand=Time.unscaledTime+.35f;
        FeedbackAudio.Play(source,"Play_merc_shift_start",.12f,"impact");
    }
}

}
