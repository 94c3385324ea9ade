/*
 * Defines Meltatix challenges and the counters they test. Build registers each rule through Add,
 * which also creates its UnlockableDef and language tokens. Install hooks server damage and death
 * events that increment a MeltatixProgress component on the attacker's body. On clients,
 * MeltatixAchievement subclasses poll twice a second, find their rule by achievement identifier
 * and grant it when its condition holds for the local user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix
{
    internal static class Progression
    {
        /// <summary>
        /// One challenge; Achievement gives the identifier a registered achievement must use, and
        /// Met may receive null progress when the local body has none.
        /// </summary>
        internal sealed class Rule
        {
            internal string Key, Title, Description;
            internal UnlockableDef Unlockable;
            internal Func<LocalUser, MeltatixProgress, bool> Met;
            internal string Achievement { get { return "Zenlelin.Meltatix." + Key; } }
        }

        internal static readonly List<Rule> Rules = new List<Rule>();
        static bool installed;

        /// <summary>
        /// Each call adds every rule again, so calling it twice leaves duplicates; checks read
        /// Rules, so it must run before them.
        /// </summary>
        internal static void Build()
        {
            // Conditions are evaluated on the local owner only.
            Add("Survivor", "A place in the line", "Clear a stage while alive as any survivor.", "legion",
                (u, p) => Run.instance && Run.instance.stageClearCount >= 1 && u.cachedBody && u.cachedBody.healthComponent.alive);
            // The remaining conditions test p first because the local body may lack
            // MeltatixProgress.
            Add("MeasuredThrust", "Know your reach", "As Meltatix, land 20 direct weapon hits in one life.", "thrust",
                (u, p) => p && p.DirectHits >= 20);
            Add("ShieldsideCut", "Keep your guard", "As Meltatix, block 10 attacks in one life.", "guardedcut",
                (u, p) => p && p.Blocks >= 10);
            Add("LegionCombination", "Unbroken rhythm", "As Meltatix, land 40 direct weapon hits in one life.", "combo",
                (u, p) => p && p.DirectHits >= 40);
            Add("ShieldCounter", "Answer in kind", "As Meltatix, perform 3 perfect guards in one life.", "counter",
                (u, p) => p && p.PerfectBlocks >= 3);
            Add("Deflection", "Against the storm", "As Meltatix, block 30 attacks in one life.", "deflection",
                (u, p) => p && p.Blocks >= 30);
            Add("RallyStep", "By my command", "As Meltatix, issue 3 focus orders while your legion is active.", "rally",
                (u, p) => p && p.FocusOrders >= 3);
            Add("Breach", "Break their line", "As Meltatix, hit 10 enemies with Shield Rush in one life.", "breach",
                (u, p) => p && p.ChargeHits >= 10);
            Add("Interpose", "No soldier left behind", "As Meltatix, block 10 attacks while your legion is active in one life.", "interpose",
                (u, p) => p && p.LegionBlocks >= 10);
            Add("PinningPilum", "Far-reaching answer", "As Meltatix, land 10 javelin hits in one life.", "pinning",
                (u, p) => p && p.ProjectileHits >= 10);
            Add("StandardOfResolve", "Ten stand together", "As Meltatix, keep all 10 soldiers alive together for 10 seconds.", "standard",
                (u, p) => p && p.FullFormationSeconds >= 10f);
            Add("Ivory", "Veteran of the line", "As Meltatix, defeat 50 enemies and perform 5 perfect guards in one life.", "portrait",
                (u, p) => p && p.Kills >= 50 && p.PerfectBlocks >= 5);
        }

        static void Add(string key, string title, string description, string icon, Func<LocalUser, MeltatixProgress, bool> condition)
        {
            // The key supplies both the token suffix and the identifier: key Breach gives
            // ZENLELIN_MELTATIX_CHALLENGE_BREACH and Zenlelin.Meltatix.Breach.
            string token = "ZENLELIN_MELTATIX_CHALLENGE_" + key.ToUpperInvariant();
            LanguageAPI.Add(token, title);
            LanguageAPI.Add(token + "_DESC", description);
            var unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockable.cachedName = "Zenlelin.Meltatix." + key;
            unlockable.nameToken = token;
            unlockable.achievementIcon = SkillIcons.Load(icon);
            unlockable.getHowToUnlockString = () => description;
            unlockable.getUnlockedString = () => title;
            ContentAddition.AddUnlockableDef(unlockable);
            var rule = new Rule { Key = key, Title = title, Description = description, Unlockable = unlockable, Met = condition };
            Rules.Add(rule);
            // Achievement tokens come from the upper-cased identifier, e.g.
            // ACHIEVEMENT_ZENLELIN.MELTATIX.BREACH_NAME.
            LanguageAPI.Add("ACHIEVEMENT_" + rule.Achievement.ToUpperInvariant() + "_NAME", title);
            LanguageAPI.Add("ACHIEVEMENT_" + rule.Achievement.ToUpperInvariant() + "_DESCRIPTION", description);
        }

        /// <summary>
        /// Throws when no rule has the key, since First requires a match.
        /// </summary>
        internal static UnlockableDef For(string key) { return Rules.First(r => r.Key == key).Unlockable; }

        internal static void Install()
        {
            // The flag stops double subscription; Dispose unhooks under the same flag.
            if (installed) return;
            installed = true;
            GlobalEventManager.onServerDamageDealt += Damage;
            GlobalEventManager.onCharacterDeathServer += Death;
        }

        internal static void Dispose()
        {
            if (!installed) return;
            installed = false;
            GlobalEventManager.onServerDamageDealt -= Damage;
            GlobalEventManager.onCharacterDeathServer -= Death;
        }

        /// <summary>
        /// On the server, counts only positive, non-friendly, non-DoT damage from an attacker with
        /// MeltatixProgress. A projectile named with the ZenlelinMeltatix prefix counts as a
        /// projectile hit, damage inflicted by the attacker's own body as a direct hit, and any
        /// other inflictor as neither.
        /// </summary>
        static void Damage(DamageReport report)
        {
            if (!NetworkServer.active || report == null || report.damageDealt <= 0f || report.isFriendlyFire || !report.attackerBody ||
                report.dotType != DotController.DotIndex.None) return;
            var p = report.attackerBody.GetComponent<MeltatixProgress>(); if (!p) return;
            var info = report.damageInfo;
            // Accept only a fresh hit that is not part of a proc chain.
            if (info.procChainMask.mask != 0u) return;
            var projectile = info.inflictor ? info.inflictor.GetComponent<RoR2.Projectile.ProjectileController>() : null;
            if (projectile && projectile.gameObject.name.StartsWith("ZenlelinMeltatix", StringComparison.Ordinal)) p.ProjectileHits++;
            else if (info.inflictor == report.attackerBody.gameObject) p.DirectHits++;
        }
        static void Death(DamageReport report)
        {
            // Each non-friendly kill by a body with MeltatixProgress adds one, on the server only.
            if (NetworkServer.active && report != null && !report.isFriendlyFire && report.attackerBody)
                { var p = report.attackerBody.GetComponent<MeltatixProgress>(); if (p) p.Kills++; }
        }
    }

    public abstract class MeltatixAchievement : BaseAchievement
    {
        float nextCheck;
        Run trackedRun;
        int joinedAtStage;

        public override void OnInstall() { base.OnInstall(); RoR2Application.onUpdate += Check; }
        public override void OnUninstall() { RoR2Application.onUpdate -= Check; base.OnUninstall(); }

        private void Check()
        {
            // Runs every frame but works at most every 0.5 s of unscaled time, and never in batch
            // mode or outside a run.
            if (Application.isBatchMode || Time.unscaledTime < nextCheck || localUser == null || !Run.instance) return;
            nextCheck = Time.unscaledTime + .5f;
            // Records the clear count when a new run is first seen; joining at 2 clears means
            // Survivor needs 3.
            if (trackedRun != Run.instance) { trackedRun = Run.instance; joinedAtStage = Run.instance.stageClearCount; }
            var p = localUser.cachedBody ? localUser.cachedBody.GetComponent<MeltatixProgress>() : null;
            // Matches the rule to this achievement by its identifier, so the string in
            // RegisterAchievement must equal "Zenlelin.Meltatix." plus the rule key.
            var rule = Progression.Rules.FirstOrDefault(r => r.Achievement == achievementDef.identifier);
            if (rule != null && (rule.Key != "Survivor" || Run.instance.stageClearCount > joinedAtStage) && rule.Met(localUser, p)) Grant();
        }
    }

    /// <summary>
    /// Adds no logic; all checking comes from MeltatixAchievement using the Survivor rule.
    /// </summary>
    [RegisterAchievement("Zenlelin.Meltatix.Survivor",
        "Zenlelin.Meltatix.Survivor", null, 0u, null)]
    public sealed class SurvivorAchievement : MeltatixAchievement
    {
    }
}
