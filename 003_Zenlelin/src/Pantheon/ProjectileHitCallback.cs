/*
 * Runs on a thrown projectile. It draws a line from the projectile's ghost back to the owner's gun
 * muzzle, and reports sticking to the owner's SpecialThrow state. Start caches components and
 * finds the owner's "Body" state machine. FixedUpdate fills in the owner, ghost and muzzle
 * references, redraws the line each tick, and calls SpecialThrow.Hit once the projectile is stuck.
 */
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;

namespace Pantheon
{
    internal class ProjectileHitCallback : MonoBehaviour
    {
        ProjectileStickOnImpact stickComponent;
        ProjectileController controllerComponent;
        EntityStateMachine stateMachine;

        [SerializeField]
        public GameObject owner;

        [SerializeField]
        public GameObject ghost;

        [SerializeField]
        public ProjectileController controller;

        [SerializeField]
        public Transform muzzle;

        [SerializeField]
        public LineRenderer line;

        [SerializeField]
        public Transform start;

        CapsuleCollider collider;

        void Start()
        {
            collider = GetComponent<CapsuleCollider>();

            stickComponent = GetComponent<ProjectileStickOnImpact>();
            controllerComponent = GetComponent<ProjectileController>();

            if (controllerComponent && controllerComponent.owner)
            {
                // This lookup happens only once, so the owner must already be assigned when Start
                // runs, or Hit is never reached.
                stateMachine = Array.Find(controllerComponent.owner.GetComponents<EntityStateMachine>(), element => element.customName == "Body");
            }

            gameObject.layer = LayerIndex.fakeActor.intVal;
        }

        void FixedUpdate()
        {
            // Retried on every fixed tick until owner is set, so the references resolve on the
            // first tick where the controller reports an owner.
            if (!owner)
            {
                controller = GetComponent<ProjectileController>();

                if (controller && controller.Networkowner != null)
                {
                    if (controller.ghost)
                    {
                        ghost = controller.ghost.gameObject;
                        line = ghost.GetComponent<LineRenderer>();
                        // The line's start point is the ghost's second child (index 1).
                        start = ghost.transform.GetChild(1);
                    }

                    owner = controller.owner;

                    ModelLocator modelLocator = owner.GetComponent<ModelLocator>();
                    if (modelLocator && modelLocator.modelTransform)
                    {
                        ChildLocator childlocator = modelLocator.modelTransform.GetComponent<ChildLocator>();
                        if (childlocator)
                        {
                            muzzle = childlocator.FindChild("gunMuzzle");
                        }
                    }
                }
            }

            // Skipped until all three references resolve, for example when the owner's model has
            // no "gunMuzzle" child.
            if (muzzle && line && start)
            {
                line.SetPosition(0, start.position);
                line.SetPosition(1, muzzle.position);
            }

            // Checked every tick, so Hit is called on each fixed update while the projectile stays
            // stuck and the Body state is SpecialThrow.
            if (stickComponent && stickComponent.stuck)
            {
                if (stateMachine && stateMachine.state is SpecialThrow specialThrowState)
                {
                    specialThrowState.Hit(gameObject);
                }
            }
        }

        void OnDisable()
        {

        }
    }
}
