/*
 * Short landing state after SpecialDash. At 0.1 s it spawns the ultimate impact effect once, 1
 * unit above the feet at scale 3, and after 0.3 s the authority returns to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace Pantheon
{
    internal class SpecialEnd : BasePanthState
    {
        float duration = 0.3f;
        private bool played;

        public override void OnEnter()
        {
            base.OnEnter();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // played limits the effect to one spawn. transmit is false, so each instance running
            // this state spawns its own copy.
            if (fixedAge >= 0.1f && !played)
            {
                played = true;
                EffectData blastOneEffectData = new EffectData();
                blastOneEffectData.origin = characterBody.footPosition + new Vector3(0, 1f, 0);
                blastOneEffectData.scale = 3f;
                EffectManager.SpawnEffect(Prefabs.ultImpactEffect, blastOneEffectData, false);
            }
            if (base.fixedAge >= duration && base.isAuthority)
            {
                base.outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
