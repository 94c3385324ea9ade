/*
 * Holds the Wwise event IDs for the Pantheon states as static readonly uints. The states import
 * them with using static and pass them to AkSoundEngine.PostEvent. Each value has to match an
 * event in the loaded sound bank for the sound to play.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using UnityEngine.UI;
using UnityEngine.Networking;
using RoR2.Audio;
using UnityEngine.Events;
using UnityEngine.Playables;
using KinematicCharacterController;

namespace Pantheon
{
    /// <summary>
    /// The IDs are readonly, so no code can reassign them while the game runs.
    /// </summary>
    internal class Sounds
    {
        // Thrust
        public static readonly uint Play_Pantheon_Thrust_Cast = 85784050;

        public static readonly uint Play_Pantheon_Spear_Hit = 125879315;
        public static readonly uint Play_Pantheon_Auto_Cast = 167542659;
        /// <summary>
        /// Posted by SpecialThrow.Hit when the ultimate spear lands.
        /// </summary>
        public static readonly uint Play_Pantheon_Ult_Throw_Hit = 472046056;
        public static readonly uint Play_Pantheon_Auto_Hit = 995216809;
        public static readonly uint Play_Pantheon_Shield_Block = 2344341247;
        public static readonly uint Play_Pantheon_Shield_Cast = 2357896553;
        public static readonly uint Play_Pantheon_Shield_Hit = 2458289651;
        public static readonly uint Play_Pantheon_Kick_Hit = 2795320734;

        // Ult Cast
        public static readonly uint Play_Pantheon_Ult_Cast = 3082788411;

        // Spear Throw
        public static readonly uint Play_Pantheon_Spear_Throw = 3205009044;

        // Land
        public static readonly uint Play_Pantheon_Ult_Arrival = 3733019957;

        // Dash
        public static readonly uint Play_Pantheon_Ult_Dash = 3773096758;

        // Kick Slam
        public static readonly uint Play_Pantheon_Kick_Cast = 3894319402;

        // Spear Charge
        public static readonly uint Play_Pantheon_Spear_Charge = 4185208608;

        // Ult Aim
        public static readonly uint Play_Pantheon_Ult_Aim = 4265339981;

        // AOE Hit
        public static readonly uint Play_Pantheon_AOE_Hit = 1679500737;

        // AOE Cast
        public static readonly uint Play_Pantheon_AOE_Cast = 2303565547;

        // AOE Dash
        public static readonly uint Play_Pantheon_AOE_Dash = 2993873862;


        // Intro
        public static readonly uint Play_Pantheon_Intro = 1555534296;

    }
}
