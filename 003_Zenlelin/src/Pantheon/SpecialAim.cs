/*
 * Lets the hero pick the ultimate's landing area while hovering. During the first 2 seconds of its
 * frame-time stopwatch it hovers, creates the area indicator stored on modelBehaviour, and on
 * later frames moves it to where the adjusted aim ray hits world geometry below the hero. After
 * that window, or on any skill press, it moves to SpecialThrow. If fixedAge reaches maxTime first,
 * it undoes Special's setup and returns to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using System;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace Pantheon
{
    internal class SpecialAim : BasePanthState
    {
        private float maxTime = 4;
        private float stopwatch;
        private Transform baseTransform;

        public override void OnEnter()
        {
            base.OnEnter();
            AkSoundEngine.PostEvent(Sounds.Play_Pantheon_Ult_Aim, gameObject);
            // Special moves on as soon as aim is true, so clearing it here stops a later cast of
            // Special from jumping straight into this state.
            modelBehaviour.aim = false;
            baseTransform = GetModelBaseTransform();

        }

        public override void Update()
        {
            base.Update();
            // The timer goes up by the frame's real elapsed time.
            stopwatch += Time.deltaTime;
            AdjustModelForwardAim();
            // The window is 2 seconds of the stopwatch, which is built from Time.deltaTime rather
            // than fixed ticks.
            if (stopwatch <= 2)
            {
                Hover();

                if (!modelBehaviour.areaIndicatorInstance)
                {
                    // On the frame it is created, the indicator faces opposite the model base's
                    // forward and is not placed yet; placement starts on the next frame.
                    modelBehaviour.areaIndicatorInstance = UnityEngine.Object.Instantiate(Prefabs.ultIndicator);

                    modelBehaviour.areaIndicatorInstance.transform.forward = -baseTransform.forward;
                }
                else
                {
                    float maxDistance = 1000f;
                    float extraRaycastDistance = 0f;
                    RaycastHit raycastHit;
                    // ModifyAimRayIfApplicable adjusts the ray for the camera and returns extra
                    // distance, which is added to the 1000-unit range. Only world-layer hits below
                    // the hero's height move the indicator; otherwise it stays where it was.
                    if (Physics.Raycast(CameraRigController.ModifyAimRayIfApplicable(aimRay, gameObject, out extraRaycastDistance), out raycastHit, maxDistance + extraRaycastDistance, LayerIndex.world.mask) && raycastHit.point.y < transform.position.y)
                    {
                        modelBehaviour.areaIndicatorInstance.transform.position = raycastHit.point;
                        Quaternion rotation2 = Quaternion.FromToRotation(Vector3.up, raycastHit.normal);
                        modelBehaviour.areaIndicatorInstance.transform.rotation = rotation2;
                        // LookAt sets the final rotation, turning the indicator toward the hero at
                        // the indicator's own height.
                        modelBehaviour.areaIndicatorInstance.transform.LookAt(new Vector3(transform.position.x, modelBehaviour.areaIndicatorInstance.transform.position.y, transform.position.z));
                    }
                }
            }
            else if (modelBehaviour.areaIndicatorInstance && modelBehaviour.areaIndicatorInstance.transform.position == Vector3.zero)
            {
                if (base.isAuthority)
                {
                    base.outer.SetNextState(new SpecialThrow());
                    return;
                }
            }
            else if (base.isAuthority)
            {
                base.outer.SetNextState(new SpecialThrow());
                return;
            }

            // Pressing any of the four skill buttons ends aiming early and throws.
            if (inputBank.skill1.justPressed || inputBank.skill2.justPressed || inputBank.skill3.justPressed || inputBank.skill4.justPressed && isAuthority)
            {
                base.outer.SetNextState(new SpecialThrow());
            }
            else if (base.fixedAge >= maxTime && base.isAuthority)
            {
                // When the aim times out, the special cooldown is reset and the hero returns to
                // the main state; SpecialDash is skipped, so its cleanup of Special is done here.
                skillLocator.special.Reset();
                // Undoes the CameraZoomOut that Special made when the leap began.
                CameraZoomIn();
                if (NetworkServer.active)
                {
                    base.characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                }
                gameObject.layer = LayerIndex.defaultLayer.intVal;
                // UnlockSkills(0) is the same release SpecialDash makes on exit.
                UnlockSkills(0);
                base.outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
