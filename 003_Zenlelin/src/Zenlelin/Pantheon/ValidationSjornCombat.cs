/*
 * Runs the strikes one after another against the same enemy, resetting the Body machine and the
 * enemy's health between them so each check starts from a main state and a full bar.
 */
using System.Collections;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using Zenlelin.Sjorn;

namespace Zenlelin.Pantheon
{
    sealed partial class Validation
    {
        /// <summary>
        /// Each of Sjorn's three strikes, entered on the Body machine with the frozen enemy 2.5 m
        /// ahead, must damage it before the state ends.
        /// </summary>
        IEnumerator SjornCombatChecks(CharacterBody owner, CharacterBody enemy)
        {
            // First throws if the owner has no machine named Body, which ends the whole check
            // sequence.
            var body = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            foreach (SjornState strike in new SjornState[] { new IronCircle(), new GrudgeSplitter(), new TempestHew() })
            {
                TeleportHelper.TeleportBody(enemy, owner.footPosition + owner.transform.forward * 2.5f);
                owner.inputBank.aimDirection = owner.transform.forward;
                yield return new WaitForSeconds(.2f);
                float before = enemy.healthComponent.health;
                body.SetNextState(strike);
                // Each strike waits its own duration plus 0.3 s, so a 0.8 s strike is judged 1.1 s
                // after being queued.
                float until = Time.time + SjornState.Durations[strike.SkillId] + .3f;
                while (Time.time < until) yield return null;
                Check(enemy.healthComponent.health < before, "Sjorn: " + strike.GetType().Name + " damages the enemy in front");
                body.SetNextStateToMain();
                enemy.healthComponent.Networkhealth = enemy.maxHealth;
            }
        }
    }
}
