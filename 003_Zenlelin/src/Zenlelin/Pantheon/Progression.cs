/*
 * Tracks each master's per-run progress toward Pantheon skill-variant unlocks and grants the
 * matching achievements. Build makes one Rule and UnlockableDef per non-default variant. Install
 * hooks combat, death, teleporter and run events, so server handlers can resolve the hero from the
 * skill id, update a ProgressRecord, and call Notify. Records are cleared whenever the run
 * changes. Server achievements poll Complete, re-check at once when Changed fires for their
 * master, and grant only once.
 */
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    internal static class Progression
    {
        /// <summary>
        /// Set when the process was started with the validation flag. Progress is still counted,
        /// but Changed is never raised, client achievements are not server tracked, and server
        /// checks return early.
        /// </summary>
        internal static readonly bool SuppressGrants = Environment.GetCommandLineArgs().Contains("--pantheon-validate");
        internal static event Action<CharacterMaster> Changed;
        internal static readonly List<Rule> Rules = new();
        /// <summary>
        /// Indexed by a rule's Bit (Slot * 2 + Variant - 1), so the order matters: entries 0-1 are
        /// primary variants, 2-3 secondary, 4-5 utility and 6-7 special.
        /// </summary>
        private static readonly string[] requirements =
        {
            "land 100 primary hits in one run",
            "defeat 20 enemies directly with primary attacks in one run",
            "land 30 secondary hits in one run",
            "damage three different enemies with secondary attacks within two seconds",
            "use utility skills 20 times in one run",
            "defeat 10 enemies directly while airborne in one run",
            "defeat 20 enemies directly with special skills in one run",
            "contribute damage to a teleporter boss kill, then stay alive until that teleporter event completes",
        };
        /// <summary>
        /// Holds records for the current run only; Death and Poll also drop entries whose master
        /// has been destroyed.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, ProgressRecord> records = new();
        private static Run run;
        private static float nextPoll;

        internal static void Build()
        {
            // Only variants above zero get a rule. A Slot outside 0-3 or a Variant outside 1-2
            // would index past the eight requirements and throw.
            foreach (var hero in KitCatalog.Heroes)
                foreach (var skill in hero.Skills.Where(x => x.Variant > 0))
                {
                    // Example: Slot 1 with Variant 2 gives bit 3, the three-enemies-in-two-seconds
                    // requirement.
                    int bit = skill.Slot * 2 + skill.Variant - 1;
                    // The id is padded to two digits, so skill 15 becomes
                    // "Zenlelin.Pantheon.Skill15"; Complete matches this string against an
                    // achievement's identifier.
                    string identity = "Zenlelin.Pantheon.Skill" + skill.Id.ToString("D2");
                    string title = skill.UnlockName, description = "As " + hero.Name + ", " + requirements[bit] + ".";
                    skill.UnlockDescription = description;
                    var unlock = ScriptableObject.CreateInstance<UnlockableDef>();
                    unlock.cachedName = identity;
                    unlock.nameToken = "ACHIEVEMENT_" + identity.ToUpperInvariant() + "_NAME";
                    unlock.achievementIcon = Icons.Load(hero.Key + "-" + skill.Slot + "-" + skill.Variant);
                    // title and description are declared inside the loop, so each lambda captures
                    // its own skill's text.
                    unlock.getHowToUnlockString = () => description;
                    unlock.getUnlockedString = () => title;
                    ContentAddition.AddUnlockableDef(unlock);
                    LanguageAPI.Add(unlock.nameToken, title);
                    LanguageAPI.Add("ACHIEVEMENT_" + identity.ToUpperInvariant() + "_DESCRIPTION", description);
                    Rules.Add(new Rule { SkillId = skill.Id, Hero = (int)hero.Id, Bit = bit, Identity = identity,
                        Title = title, Description = description, Unlock = unlock });
                }
        }

        /// <summary>
        /// Throws if no rule has this skill id, because First has no fallback.
        /// </summary>
        internal static UnlockableDef For(int id) => Rules.First(r => r.SkillId == id).Unlock;
        internal static ProgressRecord Record(CharacterMaster master)
        {
            if (!master) return null;
            // A changed Run.instance invalidates every record, even before Reset has run.
            if (run != Run.instance) { records.Clear(); run = Run.instance; }
            if (!records.TryGetValue(master, out var record)) records.Add(master, record = new ProgressRecord());
            return record;
        }

        internal static bool Complete(CharacterMaster master, string identity)
        {
            // An unknown identity, a stale run or a master with no record yields false; otherwise
            // the rule's bit is tested in that hero's completion mask.
            var rule = Rules.FirstOrDefault(r => r.Identity == identity);
            return run == Run.instance && master && rule != null
                && records.TryGetValue(master, out var record) && (record.Completed[rule.Hero] & (1u << rule.Bit)) != 0;
        }

        internal static void Install()
        {
            CombatEvents.Hit += Hit;
            CombatEvents.Kill += Kill;
            CombatEvents.Cast += Cast;
            GlobalEventManager.onServerDamageDealt += BossDamage;
            GlobalEventManager.onCharacterDeathServer += Death;
            TeleporterInteraction.onTeleporterChargedGlobal += Charged;
            Run.onRunStartGlobal += Reset;
            Run.onRunDestroyGlobal += Reset;
            RoR2Application.onUpdate += Poll;
        }

        internal static void Dispose()
        {
            CombatEvents.Hit -= Hit;
            CombatEvents.Kill -= Kill;
            CombatEvents.Cast -= Cast;
            GlobalEventManager.onServerDamageDealt -= BossDamage;
            GlobalEventManager.onCharacterDeathServer -= Death;
            TeleporterInteraction.onTeleporterChargedGlobal -= Charged;
            Run.onRunStartGlobal -= Reset;
            Run.onRunDestroyGlobal -= Reset;
            RoR2Application.onUpdate -= Poll;
            records.Clear();
        }

        /// <summary>
        /// Hooked to both run start and run destroy, so progress never carries over between runs.
        /// </summary>
        private static void Reset(Run value) { records.Clear(); run = Run.instance; }

        /// <summary>
        /// Skill ids pack hero and slot: hero is skill / 12 and slot is skill % 12 / 3, so skill 15
        /// is hero 1, slot 1. Calls on a client, ids outside 0-71, and bodies whose
        /// PantheonIdentity names another hero are rejected.
        /// </summary>
        private static bool Owner(CharacterBody b, int skill, out int hero, out ProgressRecord record)
        {
            hero = skill / 12; record = null;
            if (!NetworkServer.active || !b || !b.master || skill < 0 || skill >= 72) return false;
            var id = b.GetComponent<PantheonIdentity>();
            if (!id || (int)id.Hero != hero) return false;
            record = Record(b.master);
            return record != null;
        }

        private static void Notify(CharacterMaster master, ProgressRecord r, int hero)
        {
            r.Evaluate(hero);
            // Evaluate runs even when grants are suppressed, so counters stay current during
            // validation.
            if (!SuppressGrants) Changed?.Invoke(master);
        }

        private static void Hit(CharacterBody b, HealthComponent victim, int skill, float damage)
        {
            if (damage <= 0 || !victim || !Owner(b, skill, out var hero, out var r)) return;
            int slot = skill % 12 / 3;
            if (slot == 0) r.PrimaryHits[hero]++;
            if (slot == 1)
            {
                r.SecondaryHits[hero]++;
                // Recent maps each victim to the time of its latest secondary hit. Keys are copied
                // to an array before pruning, so the dictionary is not changed while it is
                // enumerated. Three or more victims hit within two seconds set bit 3 (value 8).
                var recent = r.Recent[hero];
                recent[victim] = Time.fixedTime;
                foreach (var key in recent.Where(p => Time.fixedTime - p.Value > 2 || !p.Key).Select(p => p.Key).ToArray())
                    recent.Remove(key);
                if (recent.Count >= 3) r.Completed[hero] |= 8;
            }
            Notify(b.master, r, hero);
        }

        private static void Kill(CharacterBody b, HealthComponent victim, int skill, float damage)
        {
            if (!Owner(b, skill, out var hero, out var r)) return;
            int slot = skill % 12 / 3;
            if (slot == 0) r.PrimaryKills[hero]++;
            if (slot == 3) r.SpecialKills[hero]++;
            // Airborne kills count for every slot.
            if (b.characterMotor && !b.characterMotor.isGrounded) r.AirKills[hero]++;
            Notify(b.master, r, hero);
        }

        private static void Cast(CharacterBody b, int skill)
        {
            if (!Owner(b, skill, out var hero, out var r)) return;
            if (skill % 12 / 3 == 2) r.UtilityCasts[hero]++;
            Notify(b.master, r, hero);
        }

        /// <summary>
        /// When a Pantheon body damages a member of the active teleporter's boss squad, the
        /// attacking master gets credit. A later hit on the same boss by that master overwrites the
        /// credit with the current body and hero.
        /// </summary>
        private static void BossDamage(DamageReport report)
        {
            if (!NetworkServer.active || report == null || report.damageDealt <= 0 || report.isFriendlyFire
                || !report.attackerBody || !report.attackerMaster || !report.attackerBody.GetComponent<PantheonIdentity>()
                || !report.victimMaster || !report.victimBody) return;
            var t = TeleporterInteraction.instance;
            if (t && !t.isIdle && t.bossGroup && t.bossGroup.combatSquad && t.bossGroup.combatSquad.ContainsMember(report.victimMaster))
            {
                var id = report.attackerBody.GetComponent<PantheonIdentity>();
                Record(report.attackerMaster).Bosses[report.victimBody.healthComponent] = new ProgressRecord.BossCredit
                    { Teleporter = t, Body = report.attackerBody, Hero = id.Hero };
            }
        }

        private static void Death(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.victimBody) return;
            foreach (var pair in records.ToArray())
            {
                if (!pair.Key) { records.Remove(pair.Key); continue; }
                var body = pair.Key.GetBody(); var r = pair.Value;
                // A boss death becomes a pending claim only if the master is still on the same
                // living body, with the same hero, that dealt the damage.
                if (r.Bosses.TryGetValue(report.victimBody.healthComponent, out var credit))
                {
                    r.Bosses.Remove(report.victimBody.healthComponent);
                    var id = body ? body.GetComponent<PantheonIdentity>() : null;
                    if (credit.Teleporter && id && body == credit.Body && id.Hero == credit.Hero && body.healthComponent.alive)
                    { r.PendingBody = body; r.PendingTeleporter = credit.Teleporter; r.PendingHero = credit.Hero; }
                }
                // If the master's body or the pending body dies, the claim, the secondary hit
                // windows and all boss credits are discarded, so the attacker must survive.
                if (body == report.victimBody || r.PendingBody == report.victimBody)
                {
                    r.PendingBody = null; r.PendingTeleporter = null;
                    foreach (var recent in r.Recent) recent.Clear();
                    r.Bosses.Clear();
                }
            }
        }

        private static void Charged(TeleporterInteraction t)
        {
            // Waits until the teleporter is charged and its boss squad is empty or missing. Poll
            // calls this again, so a teleporter that charged while bosses still lived can still
            // complete later.
            if (!NetworkServer.active || !t || !t.isCharged || (t.bossGroup && t.bossGroup.combatSquad && t.bossGroup.combatSquad.memberCount > 0)) return;
            foreach (var pair in records.ToArray())
            {
                if (!pair.Key) continue;
                var r = pair.Value; var body = pair.Key.GetBody();
                if (body && body == r.PendingBody && r.PendingTeleporter == t && body.healthComponent.alive)
                {
                    // Sets bit 7 (value 128) for the hero stored with the claim, then clears the
                    // claim so it is granted once.
                    r.Completed[(int)r.PendingHero] |= 128;
                    Notify(pair.Key, r, (int)r.PendingHero);
                    r.PendingBody = null; r.PendingTeleporter = null;
                }
            }
        }

        private static void Poll()
        {
            // Runs on the server during a run, at most once every 0.25 s of unscaled time.
            if (!NetworkServer.active || !Run.instance || Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + .25f;
            foreach (var pair in records.ToArray())
            {
                if (!pair.Key) { records.Remove(pair.Key); continue; }
                var r = pair.Value; var body = pair.Key.GetBody();
                // Drops a pending claim once the master has a different body or its body is dead.
                if (r.PendingBody && (!body || body != r.PendingBody || !body.healthComponent.alive))
                { r.PendingBody = null; r.PendingTeleporter = null; }
            }
            Charged(TeleporterInteraction.instance);
        }

        /// <summary>
        /// One per unlockable variant; it links the skill id and hero to a completion bit, an
        /// achievement identifier and an UnlockableDef.
        /// </summary>
        internal sealed class Rule
        {
            internal int SkillId, Hero, Bit;
            internal string Identity, Title, Description;
            internal UnlockableDef Unlock;
        }
    }

    public abstract class PantheonAchievement : RoR2.Achievements.BaseAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            // Requests server tracking so the paired server achievement can grant this one, unless
            // grants are suppressed.
            if (!Progression.SuppressGrants) SetServerTracked(true);
        }

        public override void OnUninstall()
        {
            SetServerTracked(false);
            base.OnUninstall();
        }
    }

    /// <summary>
    /// Checks Complete for its network user's master at most every 0.2 s, and immediately when
    /// Changed names that master; granted stops this instance from calling Grant twice.
    /// </summary>
    public abstract class PantheonServerAchievement : RoR2.Achievements.BaseServerAchievement
    {
        private bool granted;
        private float next;

        public override void OnInstall()
        {
            base.OnInstall();
            RoR2Application.onUpdate += Check;
            Progression.Changed += OnChanged;
        }

        public override void OnUninstall()
        {
            RoR2Application.onUpdate -= Check;
            Progression.Changed -= OnChanged;
            base.OnUninstall();
        }

        /// <summary>
        /// Zeroing next bypasses the throttle so the check runs right away.
        /// </summary>
        private void OnChanged(CharacterMaster m) { if (networkUser && networkUser.master == m) { next = 0; Check(); } }

        private void Check()
        {
            if (granted || Progression.SuppressGrants || !NetworkServer.active || !Run.instance || !networkUser || Time.unscaledTime < next) return;
            next = Time.unscaledTime + .2f;
            if (Progression.Complete(networkUser.master, achievementDef.identifier))
            {
                granted = true;
                Grant();
            }
        }
    }
}
