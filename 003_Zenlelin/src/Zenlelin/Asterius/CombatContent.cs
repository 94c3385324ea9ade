/*
 * Registers the Asterius combat content. Build adds the entity states, creates three buffs, loads
 * the hit spark, attaches the three controllers to the body, and subscribes the stat and death
 * handlers. Dispose removes those same two handlers, so each Build should be paired with one
 * Dispose. Stats turns Fury stacks, rush armor and chainwheel winding into stat changes.
 * EffectMaterial lazily builds one shared orange emissive material.
 */
namespace Zenlelin.Asterius;

using System;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

internal static class CombatContent
{
    internal static RoR2.BuffDef FuryBuff, RushArmor, BreakBuff;
    internal static GameObject HitEffect;
    private static Material effectMaterial;
    internal static Material EffectMaterial
    {
        get
        {
            // The material is built on first access and reused afterwards. Unity's object truth
            // test also rebuilds it if it has been destroyed.
            if (effectMaterial) return effectMaterial;
            effectMaterial = new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")) { name = "AsteriusEmbers" };
            // The same color is used for base and emission over white textures, so the surface is
            // a flat glowing orange. Cull 0 renders both faces.
            var c = new Color(1f, .25f, .025f); effectMaterial.SetTexture("_MainTex", Texture2D.whiteTexture); effectMaterial.SetColor("_Color", c); effectMaterial.SetTexture("_EmTex", Texture2D.whiteTexture); effectMaterial.SetColor("_EmColor", c); effectMaterial.SetFloat("_EmPower", 1.5f); effectMaterial.SetFloat("_NormalStrength", 0f); effectMaterial.SetFloat("_Smoothness", 0f); effectMaterial.SetFloat("_Cull", 0f);
            return effectMaterial;
        }
    }
    internal static void Build()
    {
        Type[] states = { typeof(BoundBlades), typeof(RendingRhythm), typeof(Chainwheel), typeof(SentenceOfIron), typeof(CrucibleTether), typeof(CrucibleRelease), typeof(CrossedVerdict), typeof(BullRush), typeof(BullRushRecovery), typeof(Earthbreaker), typeof(IronAnchor), typeof(HeartOfFurnace), typeof(PyreOfLabyrinth), typeof(BreakChains) };
        foreach (var state in states) ContentAddition.AddEntityState(state, out var _);
        // Only Fury stacks. RushArmor and BreakChains are on-or-off buffs whose effect does not
        // depend on a count.
        FuryBuff = Buff("Fury", true, new Color(1f, .25f, .05f)); RushArmor = Buff("RushArmor", false, new Color(.8f, .6f, .2f)); BreakBuff = Buff("BreakChains", false, new Color(1f, .7f, .2f));
        HitEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/HitsparkMercSword");
        Content.Body.AddComponent<FuryController>(); Content.Body.AddComponent<ChainController>(); Content.Body.AddComponent<AuraController>();
        RecalculateStatsAPI.GetStatCoefficients += Stats; GlobalEventManager.onCharacterDeathGlobal += FuryController.OnDeath;
    }
    private static BuffDef Buff(string name, bool stack, Color color)
    {
        var buff = ScriptableObject.CreateInstance<BuffDef>(); buff.name = "ZenlelinAsterius" + name; buff.canStack = stack; buff.buffColor = color; buff.isDebuff = false;
        // The icon follows the name: Fury uses the passive icon, RushArmor the utility icon, and
        // any other name the breakchains icon.
        buff.iconSprite = SkillIcons.Load(name == "Fury" ? "passive" : name == "RushArmor" ? "utility" : "breakchains");
        ContentAddition.AddBuffDef(buff); return buff;
    }
    private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
    {
        // Each Fury stack adds 6% attack speed, so 10 stacks add 60%.
        if (body.HasBuff(FuryBuff)) args.attackSpeedMultAdd += .06f * body.GetBuffCount(FuryBuff);
        if (body.HasBuff(RushArmor)) args.armorAdd += 60f;
        // The winding flag is a field on the controller, not a buff, so the caller must trigger
        // RecalculateStats whenever it changes.
        var f = body.GetComponent<FuryController>(); if (f && f.ChainwheelWinding) args.moveSpeedReductionMultAdd += .35f;
    }
    internal static void Dispose() { RecalculateStatsAPI.GetStatCoefficients -= Stats; GlobalEventManager.onCharacterDeathGlobal -= FuryController.OnDeath; }
}
