/*
 * Picks sound event name strings for a skill's cast and impact, chosen by the skill's Id minus 48.
 * Any Id without a case falls back to the sword swing or sword impact name.
 */
using Facepunch.Steamworks;
using AK.Wwise;
using BepInEx;
using EntityStates;
using KinematicCharacterController;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.CameraModes;
using RoR2.Hologram;
using RoR2.HudOverlay;
using RoR2.ConVar;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace Zenlelin.Pantheon
{
    internal static class AsteriaAudio
    {
        /// <summary>
        /// Some cases share a name. Ids 54 and 55 (cases 6 and 7) both give the huntress jump, and
        /// Ids 58 and 59 (cases 10 and 11) both give the loader variant activate.
        /// </summary>
        internal static string Cast(SkillSpec skill)
        {
            switch (skill.Id - 48)
            {
                case 3: return "Play_loader_m2_launch";
                case 4: return "Play_loader_m1_shield";
                case 5: return "Play_huntress_m2_throw";
                case 6: case 7: return "Play_huntress_R_jump";
                case 8: return "Play_loader_shift_release";
                case 10: case 11: return "Play_loader_R_variant_activate";
                default: return "Play_merc_sword_swing";
            }
        }

        /// <summary>
        /// There are fewer cases than in Cast. Id 52 (case 4) has its own cast sound but falls back
        /// to the default impact, while Ids 55 and 59 share the slam.
        /// </summary>
        internal static string Impact(SkillSpec skill)
        {
            switch (skill.Id - 48)
            {
                case 3: return "Play_loader_m2_impact";
                case 5: return "Play_huntress_m2_impact";
                case 7: case 11: return "Play_loader_R_variant_slam";
                default: return "Play_merc_sword_impact";
            }
        }
    }
}
