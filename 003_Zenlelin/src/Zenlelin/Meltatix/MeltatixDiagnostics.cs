/*
 * Writes Meltatix diagnostics. When the Diagnostics player setting is on, it logs a summary line
 * at every run start and stage start. On request, it builds a plain-text report of local Meltatix
 * players, gameplay settings and loaded plugins, then saves it to the BepInEx config folder.
 * Install and Dispose add and remove the two static handlers and should be paired, since a second
 * Install subscribes again and doubles each log line. Export does not check the setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace Zenlelin.Meltatix
{
    internal static class MeltatixDiagnostics
    {
        internal static void Install()
        {
            Run.onRunStartGlobal += Start;
            Stage.onStageStartGlobal += StageStarted;
        }

        internal static void Dispose()
        {
            Run.onRunStartGlobal -= Start;
            Stage.onStageStartGlobal -= StageStarted;
        }

        private static void Start(Run run)
        {
            // The setting is read at each event rather than at Install, so switching it takes
            // effect at the next run start.
            if (!PlayerSettings.Diagnostics.Value)
                return;
            // Any session without an active server is logged as client here, whereas Export
            // reports client and offline separately.
            Plugin.Log.LogInfo("Session start: Meltatix 0.2.2, game " + Application.version + ", " + (NetworkServer.active ? "host" : "client") + ", settings " + GameplaySettings.Signature());
        }

        private static void StageStarted(Stage stage)
        {
            if (!PlayerSettings.Diagnostics.Value) return;
            // Counts by component presence on every live body, so a body carrying both components
            // adds to both totals.
            int body = 0, soldier = 0;
            for (int i = 0; i < CharacterBody.readOnlyInstancesList.Count; i++)
            {
                CharacterBody candidate = CharacterBody.readOnlyInstancesList[i];
                if (candidate.GetComponent<MeltatixProgress>()) body++;
                if (candidate.GetComponent<MeltatixSoldier>()) soldier++;
            }
            // SceneInfo can be absent, in which case the name falls back to "unknown".
            Plugin.Log.LogInfo("Stage " + (SceneInfo.instance ? SceneInfo.instance.sceneDef.baseSceneName : "unknown") + ": " + body + " Meltatix bodies, " + soldier + " soldiers, " + GameplaySettings.Source + " " + GameplaySettings.Signature());
        }

        /// <summary>
        /// Returns the path of the written file. WriteAllText replaces any earlier report with the
        /// same fixed name, and I/O exceptions are not caught here, so they reach the caller.
        /// </summary>
        internal static string Export()
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("Meltatix diagnostic report — Zenlelin");
            // Round-trip ("o") format in UTC.
            report.AppendLine(DateTime.UtcNow.ToString("o"));
            report.AppendLine("Mod 0.2.2 | Game " + Application.version + " | Unity " + Application.unityVersion);
            report.AppendLine("Role: " + (NetworkServer.active ? "host" : NetworkClient.active ? "client" : "offline") + " | " + GameplaySettings.Source + " " + GameplaySettings.Signature());
            report.AppendLine("Stage: " + (SceneInfo.instance ? SceneInfo.instance.sceneDef.baseSceneName : "menu"));
            // Only local users whose current body has MeltatixProgress are reported. With none,
            // the report holds just the header, settings and plugin lines.
            IReadOnlyList<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
            for (int index = 0; index < users.Count; index++)
            {
                CharacterBody body = users[index].cachedBody;
                if (!body || !body.GetComponent<MeltatixProgress>()) continue;
                report.AppendLine("Meltatix level " + body.level + " | health " + body.healthComponent.health + "/" + body.maxHealth);
                // Lists every GenericSkill on the body in component order, printing "none" when no
                // SkillDef is set.
                GenericSkill[] skills = body.GetComponents<GenericSkill>();
                for (int skillIndex = 0; skillIndex < skills.Length; skillIndex++)
                {
                    GenericSkill skill = skills[skillIndex];
                    report.AppendLine(skill.skillName + ": " + (skill.skillDef ? skill.skillDef.skillName : "none"));
                }
                LegionStatus legion = body.GetComponent<LegionStatus>();
                // Written only when the body has LegionStatus; the 10 is literal rather than
                // LegionTuning.Count.
                if (legion) report.AppendLine("Legion " + legion.ActiveCount + "/10 | remaining " + legion.RemainingSeconds.ToString("0.0") + "s | order " + legion.LastCommand + " | recovering " + legion.RecoveringCount);
                if (body.inventory)
                {
                    // Walks the whole item catalog and writes only nonzero totals; three of an
                    // item gives "Item <name> x3".
                    foreach (ItemIndex item in ItemCatalog.allItems)
                    {
                        int count = body.inventory.GetItemCountTotal(item);
                        if (count > 0) report.AppendLine("Item " + ItemCatalog.GetItemDef(item).name + " x" + count);
                    }
                }
            }
            report.AppendLine("Gameplay settings:");
            foreach (KeyValuePair<string, float> setting in GameplaySettings.Snapshot())
                report.AppendLine(setting.Key + "=" + setting.Value);
            report.AppendLine("Loaded plugin versions:");
            // Sorting by key makes the plugin list independent of load order.
            foreach (var plugin in Chainloader.PluginInfos.OrderBy(p => p.Key))
                report.AppendLine(plugin.Key + " " + plugin.Value.Metadata.Version);
            // Paths.ConfigPath is BepInEx's config directory.
            string directory = Paths.ConfigPath;
            string file = System.IO.Path.Combine(directory, "Zenlelin-Meltatix-diagnostic.txt");
            System.IO.File.WriteAllText(file, report.ToString());
            Plugin.Log.LogInfo("Saved Meltatix diagnostic report to " + file);
            return file;
        }
    }
}
