// Stand-in for the game's monster AI: picks the nearest enemy body, chooses the first skill driver whose conditions hold and drives the body's inputs.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour
    {
        /// <summary>A tracked game object (an enemy or the leader) and the body on it.</summary>
        public partial class Target
        {
            readonly BaseAI owner;
            public GameObject gameObject;
            public CharacterBody characterBody;
            public HurtBox bestHurtBox;
            /// <summary>Whether the owner's body sees the target past world geometry.</summary>
            public bool hasLoS;

            public Target(BaseAI owner) { this.owner = owner; }

            public void Update()
            {
                characterBody = gameObject ? gameObject.GetComponent<CharacterBody>() : null;
                bestHurtBox = characterBody ? characterBody.mainHurtBox : null;
                CharacterBody eye = owner.master ? owner.master.GetBody() : null;
                hasLoS = gameObject && eye && !Physics.Linecast(eye.corePosition,
                    characterBody ? characterBody.corePosition : gameObject.transform.position, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore);
            }

            public void Reset()
            {
                gameObject = null;
                characterBody = null;
                bestHurtBox = null;
                hasLoS = false;
            }
        }

        /// <summary>Steering on the spot; walking off ledges can be forbidden.</summary>
        public partial class LocalNavigator
        {
            public bool allowWalkOffCliff = true;
        }

        public bool fullVision;
        public bool neverRetaliateFriendlies;
        public bool copyLeaderTarget;
        public float aimVectorDampTime = 0.2f;
        public float aimVectorMaxSpeed = 180f;
        public float enemyAttentionDuration = 5f;
        public float enemyAttention;
        public Target currentEnemy;
        public Target leader;
        public LocalNavigator localNavigator = new LocalNavigator();
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        protected string selectedSkilldriverName;

        CharacterMaster master;
        AISkillDriver currentDriver;
        float driverTimer;

        /// <summary>How far the AI looks for enemies without full vision.</summary>
        const float VisionDistance = 60f;

        void Awake()
        {
            master = GetComponent<CharacterMaster>();
            currentEnemy = new Target(this);
            leader = new Target(this);
            skillDrivers = GetComponents<AISkillDriver>();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !master) return;
            CharacterBody body = master.GetBody();
            if (!body || !body.inputBank) return;
            enemyAttention -= Time.fixedDeltaTime;
            if (copyLeaderTarget && leader.gameObject)
            {
                BaseAI leaderAI = leader.characterBody && leader.characterBody.master ? leader.characterBody.master.GetComponent<BaseAI>() : null;
                if (leaderAI && leaderAI.currentEnemy.gameObject) currentEnemy.gameObject = leaderAI.currentEnemy.gameObject;
            }
            if (!currentEnemy.gameObject || !Alive(currentEnemy.gameObject) || enemyAttention <= 0f)
            {
                currentEnemy.gameObject = FindEnemy(body);
                enemyAttention = enemyAttentionDuration;
            }
            currentEnemy.Update();
            leader.Update();
            Drive(body);
        }

        static bool Alive(GameObject target)
        {
            var body = target.GetComponent<CharacterBody>();
            return body && body.healthComponent && body.healthComponent.alive;
        }

        GameObject FindEnemy(CharacterBody body)
        {
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Monster;
            float best = fullVision ? float.PositiveInfinity : VisionDistance * VisionDistance;
            GameObject found = null;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !other.teamComponent || other.teamComponent.teamIndex == team) continue;
                if (!other.healthComponent || !other.healthComponent.alive) continue;
                float distance = (other.corePosition - body.corePosition).sqrMagnitude;
                if (distance < best) { best = distance; found = other.gameObject; }
            }
            return found;
        }

        /// <summary>Whether the driver may be chosen against the target; the squared distance to it comes back either way.</summary>
        protected bool GameObjectPassesSkillDriverFilters(Target target, AISkillDriver skillDriver, out float separationSqrMagnitude)
        {
            separationSqrMagnitude = 0f;
            CharacterBody body = master ? master.GetBody() : null;
            if (!body) return false;
            if (!target.gameObject)
                return skillDriver.moveTargetType != AISkillDriver.TargetType.CurrentEnemy;
            Vector3 position = target.characterBody ? target.characterBody.corePosition : target.gameObject.transform.position;
            separationSqrMagnitude = (position - body.corePosition).sqrMagnitude;
            if (separationSqrMagnitude < skillDriver.minDistance * skillDriver.minDistance ||
                separationSqrMagnitude > skillDriver.maxDistance * skillDriver.maxDistance) return false;
            if (skillDriver.selectionRequiresTargetLoS &&
                Physics.Linecast(body.corePosition, position, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore)) return false;
            return true;
        }

        bool SkillReady(CharacterBody body, AISkillDriver driver)
        {
            if (driver.skillSlot == SkillSlot.None || !body.skillLocator) return true;
            GenericSkill skill = Skill(body.skillLocator, driver.skillSlot);
            return skill && (!driver.requireSkillReady || skill.IsReady());
        }

        static GenericSkill Skill(SkillLocator skills, SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return skills.primary;
                case SkillSlot.Secondary: return skills.secondary;
                case SkillSlot.Utility: return skills.utility;
                default: return skills.special;
            }
        }

        AISkillDriver ChooseDriver(CharacterBody body)
        {
            foreach (AISkillDriver driver in skillDrivers)
            {
                if (!driver || !driver.enabled) continue;
                Target target = driver.moveTargetType == AISkillDriver.TargetType.CurrentLeader ? leader : currentEnemy;
                if (GameObjectPassesSkillDriverFilters(target, driver, out float _) && SkillReady(body, driver)) return driver;
            }
            return null;
        }

        void Drive(CharacterBody body)
        {
            driverTimer -= Time.fixedDeltaTime;
            if (!currentDriver || !currentDriver.enabled || driverTimer <= 0f)
            {
                currentDriver = ChooseDriver(body);
                driverTimer = currentDriver ? currentDriver.driverUpdateTimerOverride : 0f;
            }
            AISkillDriver chosen = currentDriver;
            selectedSkilldriverName = chosen ? chosen.customName : null;
            InputBankTest input = body.inputBank;
            input.moveVector = Vector3.zero;
            if (!chosen) return;
            Target moveTarget = chosen.moveTargetType == AISkillDriver.TargetType.CurrentLeader ? leader : currentEnemy;
            Vector3 toTarget = moveTarget.gameObject ? moveTarget.gameObject.transform.position - body.footPosition : Vector3.zero;
            if (chosen.movementType == AISkillDriver.MovementType.ChaseMoveTarget)
                input.moveVector = Vector3.ProjectOnPlane(toTarget, Vector3.up).normalized * chosen.moveInputScale;
            if (currentEnemy.gameObject)
            {
                Vector3 aimAt = chosen.aimType == AISkillDriver.AimType.AtMoveTarget && moveTarget.gameObject
                    ? moveTarget.gameObject.transform.position
                    : currentEnemy.characterBody ? currentEnemy.characterBody.corePosition : currentEnemy.gameObject.transform.position;
                // Aim is set straight at the point in one step, and aimVectorDampTime and
                // aimVectorMaxSpeed are never read in this stub, unlike the game's AI, which eases
                // the aim direction toward its target over time within those limits.
                Vector3 aim = aimAt - input.aimOrigin;
                if (aim.sqrMagnitude > 0f) input.aimDirection = aim.normalized;
            }
            input.sprint.PushState(chosen.shouldSprint);
            // The chosen skill's button is held on every step in this stub, and
            // activationRequiresTargetLoS, activationRequiresAimConfirmation and
            // shouldFireEquipment are never checked, unlike the game's AI, which holds back the
            // button, or fires equipment, by those settings.
            input.skill1.PushState(chosen.skillSlot == SkillSlot.Primary);
            input.skill2.PushState(chosen.skillSlot == SkillSlot.Secondary);
            input.skill3.PushState(chosen.skillSlot == SkillSlot.Utility);
            input.skill4.PushState(chosen.skillSlot != SkillSlot.None && chosen.skillSlot != SkillSlot.Primary &&
                chosen.skillSlot != SkillSlot.Secondary && chosen.skillSlot != SkillSlot.Utility);
        }
    }

    /// <summary>Marks which master owns an AI.</summary>
    public partial class AIOwnership : MonoBehaviour
    {
    }
}
