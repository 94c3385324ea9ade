/*
 * Runs while the body spawns. The server gives it HiddenInvincibility on entry and takes it away
 * on exit, and the state moves on to the main state once more than 2 seconds have passed.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using UnityEngine.UI;
using UnityEngine.Networking;


namespace Pantheon
{
    internal class Spawn : BaseState
    {
        private SkinnedMeshRenderer[] meshes;
        private float duration = 2f;
        private bool e;
        private GameObject model;

        public override void OnEnter()
        {
            base.OnEnter();

            // Buffs are applied on the server, so adding and removing are both gated on
            // NetworkServer.active. The two calls must stay paired or the body keeps its
            // invincibility.
            if (NetworkServer.active)
            {
                base.characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The test is strictly greater than, and unlike most states here the switch is not
            // gated on isAuthority.
            if (fixedAge > duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            base.OnExit();

            if (NetworkServer.active)
            {
                base.characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
        }
    }
}
