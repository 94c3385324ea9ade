// Stand-in for the game's AI skill driver: the conditions under which an AI uses a skill and how it moves and aims meanwhile.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public partial class AISkillDriver : MonoBehaviour
    {
        public enum TargetType
        {
            CurrentEnemy,
            CurrentLeader
        }

        public enum MovementType
        {
            Stop,
            ChaseMoveTarget
        }

        public enum AimType
        {
            AtMoveTarget,
            AtCurrentEnemy
        }

        public enum ButtonPressType
        {
            Hold
        }

        public string customName;
        public SkillSlot skillSlot;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimConfirmation;
        public TargetType moveTargetType;
        public MovementType movementType;
        public float moveInputScale = 1f;
        public AimType aimType = AimType.AtMoveTarget;
        public ButtonPressType buttonPressType;
        public bool shouldFireEquipment;
        public bool shouldSprint;
        /// <summary>When not negative, the AI keeps this driver for that many seconds before choosing again.</summary>
        public float driverUpdateTimerOverride = -1f;
    }
}
