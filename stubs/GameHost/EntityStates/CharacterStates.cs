// Stand-in for the game's stock character states: idle, main (input to movement and skills), spawn, death, and the frozen/stun/shock states.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>Does nothing; the usual main state of a weapon machine.</summary>
    public partial class Idle : EntityState
    {
    }

    public partial class BaseCharacterMain : BaseState
    {
        /// <summary>Whether the model's root motion moves the body (no animation runs here, so it stays as set).</summary>
        public bool useRootMotion;

        /// <summary>Each frame the model's animator learns whether the body stands on the ground.</summary>
        public override void Update()
        {
            base.Update();
            Animator animator = GetModelAnimator();
            if (animator)
                animator.SetBool("isGrounded", isGrounded);
        }
    }

    /// <summary>The usual main state of a body: the input bank drives the motor, the facing, jumps, sprinting and the four skills.</summary>
    public partial class GenericCharacterMain : BaseCharacterMain
    {
        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body)
                useRootMotion = body.rootMotionInMainState;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
                PerformInputs();
        }

        void PerformInputs()
        {
            InputBankTest bank = inputBank;
            if (!bank)
                return;
            CharacterMotor motor = characterMotor;
            CharacterDirection direction = characterDirection;
            CharacterBody body = characterBody;
            Vector3 move = bank.moveVector;
            if (motor)
                motor.moveDirection = move;
            if (direction)
                direction.moveVector = move.sqrMagnitude > 0f ? move : direction.moveVector;
            if (body)
            {
                if (bank.sprint.down)
                    body.isSprinting = true;
                if (move.sqrMagnitude < 0.01f)
                    body.isSprinting = false;
                if (motor && bank.jump.down && !bank.jump.hasPressBeenClaimed && (motor.isGrounded || motor.jumpCount < body.maxJumpCount))
                {
                    bank.jump.hasPressBeenClaimed = true;
                    motor.Motor.ForceUnground();
                    motor.velocity = new Vector3(motor.velocity.x, body.jumpPower, motor.velocity.z);
                    motor.jumpCount++;
                    body.OnJump();
                }
            }
            SkillLocator skills = skillLocator;
            if (!skills)
                return;
            Use(skills.primary, ref bank.skill1);
            Use(skills.secondary, ref bank.skill2);
            Use(skills.utility, ref bank.skill3);
            Use(skills.special, ref bank.skill4);
        }

        /// <summary>A held button keeps using its skill; a skill that needs a key press is used once per press (the press is claimed).</summary>
        static void Use(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef || !button.down)
                return;
            bool mustKeyPress = skill.skillDef.mustKeyPress;
            if (mustKeyPress && button.hasPressBeenClaimed)
                return;
            if (skill.ExecuteIfReady() && mustKeyPress)
                button.hasPressBeenClaimed = true;
        }
    }

    /// <summary>Holds the body still for a short entrance, then hands over to the main state.</summary>
    public partial class GenericCharacterSpawnState : BaseState
    {
        public float duration = 1f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }

    /// <summary>A dead body's state: stops the motor and, unless a subclass says otherwise, destroys the body after a while on the server.</summary>
    public partial class GenericCharacterDeath : BaseState
    {
        /// <summary>Seconds a dead body stays before it is destroyed.</summary>
        const float BodyPreservationDuration = 1f;

        protected virtual bool shouldAutoDestroy => true;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayDeathSound();
            CharacterMotor motor = characterMotor;
            if (motor)
                motor.moveDirection = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && shouldAutoDestroy && fixedAge >= BodyPreservationDuration)
                DestroyBodyAsapServer();
        }

        protected virtual void PlayDeathSound()
        {
        }

        protected void DestroyBodyAsapServer()
        {
            if (gameObject)
                Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }

    /// <summary>Holds a frozen body until the time is up, then hands over to the main state.</summary>
    public partial class FrozenState : BaseState
    {
        internal float freezeDuration = 0.35f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold(this, freezeDuration);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Frozen;
        }

        internal static void Hold(BaseState state, float duration)
        {
            CharacterMotor motor = state.characterMotor;
            if (motor)
                motor.moveDirection = Vector3.zero;
            if (state.fixedAge >= duration && state.isAuthority)
                state.outer.SetNextStateToMain();
        }
    }

    public partial class StunState : BaseState
    {
        internal float stunDuration = 0.35f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            FrozenState.Hold(this, stunDuration);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Stun;
        }
    }

    public partial class ShockState : BaseState
    {
        internal float shockDuration = 1f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            FrozenState.Hold(this, shockDuration);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }
}

namespace RoR2
{
    /// <summary>A body's entrance state; the plug-ins only test whether a body is still in it.</summary>
    public partial class SpawnState : EntityStates.EntityState
    {
    }
}
