/*
 * Spawns an invincible player body and a frozen Merc enemy, drives the body's Weapon state machine
 * into one of two aura states, and captures the resulting aura at fixed ages. Four passes cover
 * full and reduced effects with each state, checking that every capture has live particles and no
 * unsafe components. Time scale, capture framerate and the reduced-effects setting are overridden
 * for the run and restored in the finally block, which also destroys any masters a pass left
 * behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API;
using EntityStates;
using Zenlelin.Asterius;

namespace Zenlelin.Pantheon {
    sealed partial class Validation : MonoBehaviour {
        IEnumerator NativeFurnaceProbeChecks(Vector3 origin) {
            bool reduced = Plugin.ReducedEffects.Value;
            // Saved here so the finally block can put them back.
            float scale = Time.timeScale; int rate = Time.captureFramerate;
            CharacterMaster master = null, enemyMaster = null;
            try {
                // With captureFramerate set, Time.time advances a fixed 1/60 s per frame, so
                // capture ages don't depend on real frame time.
                Time.timeScale = 1; Time.captureFramerate = 60;
                foreach (bool low in new[]{false, true})
                  foreach (bool stationary in new[]{false, true})
                  {
                Plugin.ReducedEffects.Value = low;
                master = Spawn(LegacyModules.Bodies["asterius"], origin, TeamIndex.Player);
                CharacterBody body = master.GetBody(); body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                enemyMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward * 5, TeamIndex.Monster);
                CharacterBody enemy = enemyMaster.GetBody(); enemy.AddBuff(RoR2Content.Buffs.HiddenInvincibility); Freeze(enemy);
                yield return new WaitForSeconds(0.5f);
                CharacterModel model = enemy.modelLocator.modelTransform.GetComponent<CharacterModel>();
                model.visibility = (VisibilityLevel)5;
                refreshCaptureMaterials?.Invoke(model, null);
                foreach (CharacterModel.RendererInfo info in model.baseRendererInfos) if (info.renderer) { info.renderer.enabled = true; info.renderer.forceRenderingOff = false; }
                EntityStateMachine stateMachine = body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
                stateMachine.SetNextState(stationary ? new PyreOfLabyrinth() : (EntityState)new HeartOfFurnace());
                AuraController aura = body.GetComponent<AuraController>();
                // Waits at most two seconds; the check below records a failure instead of stopping
                // the run.
                float timeout = Time.time + 2;
                while (!aura.Active && Time.time < timeout) yield return null;
                Check(aura.Active, "Focused furnace probe: actual " + (stationary ? "Pyre" : "Furnace") + " state activated " + (low ? "reduced" : "full"));
                float began = Time.time;
                foreach (float age in new[]{.3f, 1.2f, 5f}) {
                    while (Time.time - began < age) yield return null;
                    // Example: Pyre, reduced, age 1.2 gives
                    // "field-probe-asterius-pyre-reduced-1p2"; invariant culture keeps the decimal
                    // point a '.' before it is replaced.
                    string key = "field-probe-asterius-" + (stationary ? "pyre" : "furnace") + "-" + (low ? "reduced" : "full") + "-" + age.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', 'p');
                    CaptureLegacyPresentation(body, aura.VisualForValidation, key, aura.Radius * 1.45f);
                    NativeVfxInstance[] natives = aura.VisualForValidation.GetComponentsInChildren<NativeVfxInstance>();
                    Check(aura.Active && natives.Sum(n => n.AliveParticleCount) > 0 && natives.All(n => n.UnsafeComponentCount == 0),
                        "Focused furnace probe: live textured safe actual aura " + key);
                }
                aura.Clear();
                // Nulling both masters leaves the finally block to clean up only a pass that
                // stopped before this point.
                master.DestroyBody(); enemyMaster.DestroyBody(); NetworkServer.Destroy(master.gameObject); NetworkServer.Destroy(enemyMaster.gameObject); master = enemyMaster = null;
                yield return null;
                  }
            } finally {
                if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); }
                if (enemyMaster) { enemyMaster.DestroyBody(); NetworkServer.Destroy(enemyMaster.gameObject); }
                // Runs even when a pass throws, so the global settings are restored.
                Plugin.ReducedEffects.Value = reduced; Time.timeScale = scale; Time.captureFramerate = rate;
            }
        }
    }
}
