/*
 * Keeps a javelin from hitting its thrower's team. In Start it tells the physics engine to ignore
 * contact between the projectile's colliders and the body and model colliders of every member of
 * the owner's team present at that moment. On impact the server emits feedback unless the hurtbox
 * belongs to that team. A last-impact description is recorded only when the game runs with the
 * validation flag.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix
{
    /// <summary>Makes the javelin ignore collisions with the thrower's team.</summary>
    public sealed class MeltatixJavelinTeamFilter : MonoBehaviour, IProjectileImpactBehavior
    {
        private void Start()
        {
            var controller = GetComponent<ProjectileController>();
            if (!controller || !controller.owner) return;
            // Members who join the team after the javelin starts are not included.
            SetTeamCollisions(controller, TeamComponent.GetObjectTeam(controller.owner), true);
        }

        /// <summary>
        /// The ignore flag lets the same loop turn collisions off or back on for a team.
        /// </summary>
        internal static void SetTeamCollisions(ProjectileController controller, TeamIndex team, bool ignore)
        {
            var projectileColliders = controller.GetComponentsInChildren<Collider>();
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(team))
            {
                if (!member) continue;
                var model = member.GetComponent<ModelLocator>();
                // Hurtbox colliders sit under the model transform, so these are gathered together
                // with the body's own colliders.
                var modelColliders = model && model.modelTransform ? model.modelTransform.GetComponentsInChildren<Collider>() : Array.Empty<Collider>();
                // Distinct removes colliders found twice when the model is a child of the body.
                foreach (Collider teamCollider in member.GetComponentsInChildren<Collider>().Concat(modelColliders).Distinct())
                    foreach (Collider projectileCollider in projectileColliders)
                        if (projectileCollider && teamCollider) Physics.IgnoreCollision(projectileCollider, teamCollider, ignore);
            }
        }

        internal static string ValidationLastImpact = "none";
        /// <summary>
        /// Read once from the command line; impact descriptions are recorded only when the flag is
        /// present.
        /// </summary>
        private static readonly bool TrackValidationImpact = Environment.GetCommandLineArgs().Contains("--meltatix-validate");

        /// <summary>Emits impact feedback on the server unless the javelin touched the thrower's team.</summary>
        public void OnProjectileImpact(ProjectileImpactInfo info)
        {
            Collider collider = info.collider;
            var hurtbox = collider ? collider.GetComponent<HurtBox>() : null;
            var controller = GetComponent<ProjectileController>();
            if (!(hurtbox && hurtbox.healthComponent && controller && controller.owner &&
                  TeamComponent.GetObjectTeam(hurtbox.healthComponent.gameObject) == TeamComponent.GetObjectTeam(controller.owner)) &&
                NetworkServer.active)
                MeltatixImpactFeedback.Emit(info.estimatedPointOfImpact, transform.forward, collider, !hurtbox);
            if (!TrackValidationImpact) return;
            ValidationLastImpact = !collider ? "null collider" : $"{collider.name} layer={collider.gameObject.layer} hurtbox={(bool)hurtbox} target={(hurtbox && hurtbox.healthComponent ? hurtbox.healthComponent.name : "none")} team={(hurtbox && hurtbox.healthComponent ? TeamComponent.GetObjectTeam(hurtbox.healthComponent.gameObject).ToString() : "none")} at={info.estimatedPointOfImpact}";
        }
    }
}
