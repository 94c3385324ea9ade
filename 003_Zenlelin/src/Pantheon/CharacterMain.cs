/*
 * Main state that, on entry, selects the weapon-model child that matches the body's skin index and
 * hides the hair through the model's WeaponModelHideBehaviour; FixedUpdate only runs the base
 * behaviour.
 */
using EntityStates;
using EntityStates.Merc;
using UnityEngine;
using R2API;
using UnityEngine.Networking;
using RoR2;
using R2API.Networking.Interfaces;
using RoR2.Networking;

namespace Pantheon
{
    class CharacterMain : GenericCharacterMain
    {
        WeaponModelHideBehaviour behaviour;

        public override void OnEnter()
        {
            base.OnEnter();
            behaviour = GetModelTransform().GetComponent<WeaponModelHideBehaviour>();
            behaviour.SetChild((int)base.characterBody.skinIndex);
            behaviour.HideHair();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }
    }
}
