// Stand-in for the game's BaseState and BaseSkillState: entity states that read the body's stats on entry and help with aiming and movement.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public partial class BaseState : EntityState
    {
        /// <summary>The motor's velocity, kept while a hit pauses the state (animation is not played here).</summary>
        public partial struct HitStopCachedState
        {
            internal Vector3 characterVelocity;
        }

        public float damageStat;
        public float attackSpeedStat = 1f;
        public float moveSpeedStat;

        public bool isGrounded => characterMotor && characterMotor.isGrounded;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body)
            {
                // The game also reads critStat here, but this stub keeps no crit stat.
                damageStat = body.damage;
                attackSpeedStat = body.attackSpeed;
                moveSpeedStat = body.moveSpeed;
            }
        }

        public TeamIndex GetTeam()
        {
            TeamComponent team = teamComponent;
            return team ? team.teamIndex : TeamIndex.None;
        }

        public Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            if (bank)
                return new Ray(bank.aimOrigin, bank.aimDirection);
            return new Ray(transform.position, transform.forward);
        }

        public bool RollCrit()
        {
            CharacterBody body = characterBody;
            return body && body.RollCrit();
        }

        /// <summary>Turns the body to face its aim.</summary>
        public void StartAimMode(float duration = 2f, bool snap = false)
        {
            // This stub always snaps the facing and ignores duration and snap, while the game
            // turns gradually unless snap is set and keeps the body aiming for duration seconds.
            CharacterDirection direction = characterDirection;
            if (direction)
                direction.forward = GetAimRay().direction;
        }

        public void SmallHop(CharacterMotor motor, float verticalVelocity)
        {
            if (!motor)
                return;
            motor.Motor.ForceUnground();
            motor.velocity = new Vector3(motor.velocity.x, Mathf.Max(motor.velocity.y, verticalVelocity), motor.velocity.z);
        }

        public HitStopCachedState CreateHitStopCachedState(CharacterMotor motor, Animator animator, string playbackRateAnimationParameter)
        {
            HitStopCachedState cached = new HitStopCachedState();
            if (motor)
            {
                cached.characterVelocity = new Vector3(motor.velocity.x, Mathf.Max(0f, motor.velocity.y), motor.velocity.z);
                motor.velocity = Vector3.zero;
            }
            return cached;
        }

        public void ConsumeHitStopCachedState(HitStopCachedState cached, CharacterMotor motor, Animator animator)
        {
            if (motor)
                motor.velocity = cached.characterVelocity;
        }
    }

    public partial class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }
}
