using System;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Projectile;
using UnityEngine;

namespace Zenlelin.PrismantleBoss
{
    /// <summary>
    /// Static checks of the content PrismantleContent built, as the loaded game holds it: body and
    /// master in their catalogs, the three skills in their slots, the five AI drivers, the spawn
    /// card and the crystal projectile. Each result goes through check(passed, message).
    /// </summary>
    internal static class BossContentValidation
    {
        internal static void Run(Action<bool, string> check)
        {
            GameObject body = PrismantleContent.Body, master = PrismantleContent.Master;
            check(body && BodyCatalog.FindBodyPrefab(body.name) == body, "body registered in BodyCatalog " + (body ? body.name : "null"));
            check(master && MasterCatalog.FindMasterPrefab(master.name) == master &&
                master.GetComponent<CharacterMaster>().bodyPrefab == body, "master registered and spawns the Prismantle body");
            if (!body || !master) return;
            var c = body.GetComponent<CharacterBody>();
            check(c.isChampion && c.baseNameToken == "ZENLELIN_PRISMANTLE_NAME", "champion body with its name token");
            var skills = body.GetComponent<SkillLocator>();
            // Each slot holds exactly its own skill, so no cloned Nullifier skill remains.
            check(skills.primary && skills.primary.skillFamily.variants[0].skillDef == PrismantleContent.VolleySkill &&
                skills.secondary && skills.secondary.skillFamily.variants[0].skillDef == PrismantleContent.ClawSkill &&
                skills.utility && skills.utility.skillFamily.variants[0].skillDef == PrismantleContent.RushSkill &&
                !skills.special && body.GetComponents<GenericSkill>().Length == 3, "volley, claw and rush in primary, secondary and utility");
            check(PrismantleContent.VolleySkill.baseRechargeInterval == 6 && PrismantleContent.ClawSkill.baseRechargeInterval == 4 &&
                PrismantleContent.RushSkill.baseRechargeInterval == 9, "skill cooldowns 6/4/9 s");
            var drivers = master.GetComponents<AISkillDriver>();
            check(drivers.Select(d => d.customName).SequenceEqual(new[] { "Claw close target", "Rush medium target",
                "Crystal ranged target", "Pursue target", "Face close target" }), "five AI skill drivers in order");
            var card = PrismantleContent.SpawnCard;
            check(card && card.prefab == master && card.directorCreditCost == 600 && card.hullSize == HullClassification.Golem &&
                !card.forbiddenAsBoss, "spawn card cscZenlelinPrismantle costs 600 on the Golem hull and may be a boss");
            var projectile = PrismantleContent.CrystalProjectile;
            var simple = projectile ? projectile.GetComponent<ProjectileSimple>() : null;
            check(simple && simple.desiredForwardSpeed == 45 && simple.lifetime == 2 &&
                projectile.GetComponent<ProjectileController>().ghostPrefab, "crystal projectile 45 m/s for 2 s with its ghost");
        }
    }
}
