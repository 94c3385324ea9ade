/*
 * Checks that the Meltatix survivor prefab takes its stats from configuration, and that a host
 * snapshot of gameplay settings overrides them live and is undone afterward. It records prefab
 * level growth and Legion soldier stats, builds a host snapshot by editing five keys of the
 * current one, and applies it through GameplaySettings.Receive. It then checks the prefab, the
 * soldier prefab, live Meltatix bodies, the dash guard values and the passive tooltip. A finally
 * block restores either the prior host snapshot or the local config, and the last check compares
 * the result with the snapshot taken before. Every outcome is reported through the caller's check
 * callback with a message.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zenlelin.Meltatix
{
    // Survivor-only statistics and session-final dash-geometry regressions.
    internal static class ValidationMeltatixBodyTuning
    {
        internal static void Run(Action<bool, string> check)
        {
            CharacterBody body = Content.Body.GetComponent<CharacterBody>();
            // Level growth is captured before any host values arrive, so later checks can show it
            // never changes.
            float level = body.levelMaxHealth;
            float armor = body.levelArmor;
            CharacterBody soldier = LegionContent.SoldierBody
                ? LegionContent.SoldierBody.GetComponent<CharacterBody>() : null;
            float soldierHealth = soldier ? soldier.baseMaxHealth : 0f;
            float soldierArmor = soldier ? soldier.baseArmor : 0f;
            check(Mathf.Abs(body.baseMaxHealth - BodyTuning.BaseHealth.Value
                              * BodyTuning.HealthMultiplier.Value) < .001f
                    && Mathf.Abs(body.baseArmor - BodyTuning.BaseArmor.Value) < .001f,
                "Meltatix survivor prefab uses configured base health multiplier and armor");
            // Expects 42 health per level and no armor per level.
            check(Mathf.Abs(level - 42f) < .001f && armor == 0f,
                "Meltatix base-health increase leaves42health growth and zero armor growth unchanged");

            var original = GameplaySettings.Snapshot();
            bool wasHost = GameplaySettings.UsingHostValues;
            // Copies the current snapshot with five keys replaced: base health 175 times
            // multiplier 2 gives the 350 expected below, armor becomes 37, guard angle 160 and
            // guard radius 3.
            var host = original.Select(p => new KeyValuePair<string, float>(p.Key,
                p.Key == BodyTuning.BaseHealth.Key ? 175f
                : p.Key == BodyTuning.HealthMultiplier.Key ? 2f
                : p.Key == BodyTuning.BaseArmor.Key ? 37f
                : p.Key == DashGuardTuning.Angle.Key ? 160f
                : p.Key == DashGuardTuning.Radius.Key ? 3f
                : p.Value)).ToArray();
            try
            {
                check(GameplaySettings.Receive(host),
                    "Meltatix survivor stats and dash guard settings accept authoritative host snapshot");
                check(body.baseMaxHealth == 350f && body.baseArmor == 37f
                        && body.levelMaxHealth == level && body.levelArmor == armor,
                    "Meltatix custom175basehealth doubles to350 while customarmor37 and original level scaling are retained");
                // Passes outright when no Legion soldier prefab exists. Otherwise the soldier's
                // health and armor must equal the values read before the host snapshot.
                check(!soldier || soldier.baseMaxHealth == soldierHealth
                        && soldier.baseArmor == soldierArmor,
                    "Meltatix survivor stat settings do not change Legion soldier health or armor");
                // Live Meltatix bodies are those with MeltatixProgress but without
                // MeltatixSoldier. All returns true when there are none.
                check(CharacterBody.readOnlyInstancesList
                        .Where(b => b && b.GetComponent<MeltatixProgress>()
                                         && !b.GetComponent<MeltatixSoldier>())
                        .All(b => b.baseMaxHealth == 350f && b.baseArmor == 37f),
                    "Host survivor stat overlay updates actual live Meltatix bodies");
                check(DashGuardTuning.Angle.Value == 160f && DashGuardTuning.Radius.Value == 3f
                        && Language.GetString("ZENLELIN_MELTATIX_PASSIVE_DESC").Contains("37 base armor"),
                    "Host dash guard settings and passive armor tooltip update without rewriting local config");
            }
            finally
            {
                // If host values were already active, the prior snapshot is received again;
                // otherwise local config is restored. Either way, the check below compares against
                // the state from before this test.
                if (wasHost) GameplaySettings.Receive(original);
                else GameplaySettings.RestoreLocal();
            }
            // SequenceEqual compares key/value pairs in order, so both the values and their
            // ordering must come back exactly.
            check(GameplaySettings.Snapshot().SequenceEqual(original)
                    && body.levelMaxHealth == level && body.levelArmor == armor,
                "Host disconnect restores exact prior Meltatix survivor and dash guard tuning");
        }
    }
}
