/*
 * Runs all twelve Sjorn skills as one entity state and picks behavior from the SkillId each sealed
 * subclass returns: 0–2 swing, 3–5 drink, 6–8 roll, 9–10 launch, and 11 pulses on the ground.
 * OnEnter scales timing and fixes a flat facing direction. For rolls it also adds a buff on the
 * server and moves the authority's body to a fake team layer, and OnExit undoes both. FixedUpdate
 * fires each effect once its time or progress is reached. Damage and effects run only on the
 * server, movement only on the authority. The direction is serialized so other peers use the
 * caster's choice.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Zenlelin.Pantheon;

namespace Zenlelin.Sjorn
{
    public abstract class SjornState : BaseSkillState, ISjornPose
    {
        /// <summary>
        /// Base durations and contact fractions are indexed by SkillId, so both arrays need one
        /// entry for each id from 0 to 11.
        /// </summary>
        internal static readonly float[] Durations = { 0.9f, 1.3f, 1.1f, 0.75f, 0.85f, 0.65f, 0.65f, 0.7f, 0.6f, 0.75f, 0.8f, 3.3f };
        internal static readonly float[] Contacts = { 0.3f, 0.48f, 0.2f, 0.5f, 0.5f, 0.45f, 0f, 0f, 0f, 0.24f, 0.25f, 1f / 11f };
        protected float duration, contact;
        protected int fired;
        protected Vector3 direction;
        private int originalLayer;
        private bool changedLayer;
        private bool addedBuff;
        private BuffDef rollBuff;
        private readonly HashSet<HealthComponent> crossed = new HashSet<HealthComponent>();
        private Vector3 lastPosition;
        private float nextTrail;

        public abstract int SkillId { get; }
        /// <summary>
        /// Position within a group of three ids, e.g. id 7 gives 1.
        /// </summary>
        public int Variant { get { return SkillId % 3; } }
        /// <summary>
        /// Groups ids: 0–2 give 1, 3–5 give 2, 6–8 give 3, 9–10 give 4, and 11 gives 5.
        /// </summary>
        public int ActionKind { get { return SkillId < 3 ? 1 : SkillId < 6 ? 2 : SkillId < 9 ? 3 : SkillId < 11 ? 4 : 5; } }
        /// <summary>
        /// Elapsed fraction of the duration, clamped to 0..1; the 0.001 floor avoids division by
        /// zero.
        /// </summary>
        public float Progress { get { return Mathf.Clamp01(fixedAge / Mathf.Max(0.001f, duration)); } }
        public float ContactFraction { get { return contact; } }
        internal float PresentationDuration { get { return duration; } }

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed, floored at 0.1, shortens only ids below 6. For example, IronCircle at
            // 1.5 attack speed lasts 0.9 / 1.5 = 0.6 s and strikes at progress 0.3, about 0.18 s
            // in.
            duration = Durations[SkillId] / (SkillId < 6 ? Mathf.Max(0.1f, attackSpeedStat) : 1f);
            contact = Contacts[SkillId];
            // The authority picks the direction, flattened to the ground plane: from movement
            // input for rolls, otherwise from aim. Other peers keep the serialized direction
            // unless it is still unset.
            if (isAuthority || direction.sqrMagnitude < 0.1f)
                direction = Vector3.ProjectOnPlane(ActionKind == 3 && inputBank.moveVector.sqrMagnitude > 0.01f
                    ? inputBank.moveVector : GetAimRay().direction, Vector3.up).normalized;
            // Falls back to the body's facing, then to world forward, when the chosen vector
            // points straight up or down.
            if (direction.sqrMagnitude < 0.1f)
                direction = characterDirection ? characterDirection.forward : Vector3.forward;
            if (characterDirection)
                characterDirection.forward = direction;
            StartAimMode(duration + 0.2f, false);
            if (NetworkServer.active)
                SjornCombatEvents.OnCast(characterBody, SkillId);

            if (ActionKind == 3)
            {
                FeedbackAudio.Play(gameObject, "Play_loader_R_variant_activate", 0.12f, "cast");
                // IronboundRoll adds Combat.Guard and AvalancheRoll adds Combat.Reckless. rollBuff
                // and addedBuff let OnExit remove exactly that buff.
                if (NetworkServer.active && (SkillId == 7 || SkillId == 8))
                {
                    rollBuff = SkillId == 7 ? Combat.Guard : Combat.Reckless;
                    characterBody.AddBuff(rollBuff);
                    addedBuff = true;
                }
                // Moving the authority's body onto its team's fake layer, then rebuilding the
                // motor's collidable layers, changes what the roll collides with until OnExit
                // restores the original layer.
                if (isAuthority)
                {
                    originalLayer = gameObject.layer;
                    gameObject.layer = LayerIndex.GetAppropriateFakeLayerForTeam(teamComponent.teamIndex).intVal;
                    characterMotor.Motor.RebuildCollidableLayers();
                    changedLayer = true;
                    characterMotor.moveDirection = Vector3.zero;
                }
                lastPosition = characterBody.corePosition;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A dead body leaves the state at once, skipping any pending hit.
            if (!characterBody.healthComponent.alive)
            {
                if (isAuthority)
                    outer.SetNextStateToMain();
                return;
            }

            if (ActionKind == 3)
            {
                Roll();
            }
            else if (SkillId == 2)
            {
                float[] points = { 0.2f, 0.45f, 0.7f };
                // A while loop, so a tick that passes several thresholds, e.g. under high attack
                // speed, still fires each of the three strikes.
                while (fired < 3 && Progress >= points[fired])
                {
                    fired++;
                    Strike(1.2f, 3.5f, 0.5f, false);
                }
            }
            else if (SkillId == 11)
            {
                // Faultline holds the caster in place by clearing move input and horizontal
                // velocity.
                if (isAuthority)
                {
                    characterMotor.moveDirection = Vector3.zero;
                    Vector3 v = characterMotor.velocity;
                    v.x = v.z = 0f;
                    characterMotor.velocity = v;
                }
                // Leaving the ground ends the state early, stopping further pulses.
                if (!characterMotor.isGrounded)
                {
                    if (isAuthority)
                        outer.SetNextStateToMain();
                    return;
                }
                // Six pulses at 0.3, 0.8, 1.3, 1.8, 2.3 and 2.8 s, all inside the fixed 3.3 s
                // duration; the first also plays the slam sound.
                while (fired < 6 && fixedAge >= .3f + fired * .5f)
                {
                    fired++;
                    if (fired == 1)
                        FeedbackAudio.Play(gameObject, "Play_loader_R_variant_slam", 0.12f, "cast");
                    if (NetworkServer.active)
                    {
                        Combat.Area(characterBody, characterBody.footPosition + Vector3.up * .5f, 10f, SkillId, 1.8f, .3f,
                            null, null, -1f, true);
                        SjornEffects.Emit(4, characterBody.footPosition + Vector3.up * .13f, Vector3.up, 10f);
                    }
                }
            }
            else if (fired == 0 && Progress >= contact)
            {
                // The remaining ids act once, when progress first reaches the contact fraction.
                fired++;
                // IronCircle hits a wide area, while GrudgeSplitter hits harder and narrowly along
                // the aim.
                if (SkillId < 3)
                    Strike(SkillId == 0 ? 3.6f : 6.5f, SkillId == 0 ? 4.5f : 5f, 1f, SkillId == 1);
                else if (SkillId < 6)
                {
                    FeedbackAudio.Play(gameObject, SkillId == 4 ? "Play_item_proc_personal_shield_recharge" :
                        SkillId == 5 ? "Play_item_use_tonic" : "Play_item_proc_healingPotion", 0.12f, "cast");
                    Combat.Drink(characterBody, SkillId);
                }
                else
                    Launch();
            }

            // Only the authority ends the state.
            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Sound plays on every peer, but the area hit and visuals run only on the server. A narrow
        /// strike passes the flattened aim as its direction and falls back to the state direction
        /// when aiming vertically.
        /// </summary>
        private void Strike(float damage, float radius, float proc, bool narrow)
        {
            FeedbackAudio.Play(gameObject, SkillId == 1 ? "Play_merc_m1_hard_swing" : "Play_merc_sword_swing", 0.08f, "cast");
            if (!NetworkServer.active)
                return;
            Vector3 aim = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
            if (aim.sqrMagnitude < 0.1f)
                aim = direction;
            Combat.Area(characterBody, characterBody.corePosition, radius, SkillId, damage, proc,
                null, narrow ? (Vector3?)aim : null, .5f, false);
            SjornEffects.Emit(narrow ? 1 : 0, characterBody.corePosition, aim, radius);
        }

        private void Roll()
        {
            if (isAuthority)
            {
                // rootMotion gains speed / duration per second, so over the full duration the roll
                // covers about speed units, e.g. 14 for CaskRoll.
                float speed = SkillId == 6 ? 14f : SkillId == 7 ? 10f : 18f;
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion += direction * (speed / duration) * Time.fixedDeltaTime;
                // Horizontal velocity is cleared so that only root motion moves the body; vertical
                // velocity is kept.
                Vector3 v = characterMotor.velocity;
                v.x = v.z = 0f;
                characterMotor.velocity = v;
            }
            if (NetworkServer.active)
            {
                Vector3 a = characterBody.corePosition;
                // Samples the path since the last tick about every 0.75 units, clamped to 1–16
                // samples. For example, moving 2 units gives ceil(2.67) = 3 hits, at one third,
                // two thirds and the end.
                int samples = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(lastPosition, a) / 0.75f), 1, 16);
                float dose = SkillId == 6 ? 4f : SkillId == 7 ? 2.5f : 6f;
                // The same crossed set is passed to every sample for the whole roll.
                for (int index = 1; index <= samples; index++)
                    Combat.Area(characterBody, Vector3.Lerp(lastPosition, a, index / (float)samples), 1.8f,
                        SkillId, dose, 1f, crossed, null, -1f, false);
                lastPosition = a;
                // Trail effects are spaced at least 0.12 s apart.
                if (fixedAge >= nextTrail)
                {
                    nextTrail = fixedAge + .12f;
                    SjornEffects.Emit(5, characterBody.footPosition + Vector3.up * .2f, direction, 1.1f);
                }
            }
        }

        private void Launch()
        {
            if (SkillId != 9 && SkillId != 10)
                return;
            FeedbackAudio.Play(gameObject, "Play_loader_shift_release", 0.12f, "cast");
            if (NetworkServer.active)
            {
                Combat.Area(characterBody, characterBody.corePosition,
                    SkillId == 9 ? 5f : 4f, SkillId, SkillId == 9 ? 3f : 2.5f, 1f, null, null, -1f, false);
                SjornEffects.Emit(3, characterBody.footPosition + Vector3.up * .1f, Vector3.up,
                    SkillId == 9 ? 5f : 4f);
            }
            if (isAuthority)
            {
                // The motor is ungrounded first, then velocity is set. Skybreaker rises straight
                // up; CometBound also moves forward at 12.
                characterMotor.Motor.ForceUnground(.1f);
                characterMotor.velocity = (SkillId == 10 ? direction * 12f : Vector3.zero) +
                    Vector3.up * Combat.LaunchSpeed(characterMotor, SkillId == 9 ? 10f : 12f);
            }
        }

        public override void OnExit()
        {
            // Undoes OnEnter's buff and layer change and clears leftover root motion before the
            // base exit.
            if (addedBuff && NetworkServer.active && characterBody)
                characterBody.RemoveBuff(rollBuff);
            if (changedLayer && characterMotor)
            {
                gameObject.layer = originalLayer;
                characterMotor.Motor.RebuildCollidableLayers();
                characterMotor.rootMotion = Vector3.zero;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Rolls and launches use the higher PrioritySkill minimum.
            return ActionKind == 3 || ActionKind == 4 ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
        }

        /// <summary>
        /// Carries the chosen direction to other peers, read back in OnDeserialize in the same
        /// order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
        }
    }

    /// <summary>
    /// Each subclass only selects its id, which indexes Durations and Contacts and picks every
    /// branch above.
    /// </summary>
    public sealed class IronCircle : SjornState { public override int SkillId { get { return 0; } } }
    public sealed class GrudgeSplitter : SjornState { public override int SkillId { get { return 1; } } }
    public sealed class TempestHew : SjornState { public override int SkillId { get { return 2; } } }
    public sealed class Hearthbrew : SjornState { public override int SkillId { get { return 3; } } }
    public sealed class GraniteStout : SjornState { public override int SkillId { get { return 4; } } }
    public sealed class BerserkerDraught : SjornState { public override int SkillId { get { return 5; } } }
    public sealed class CaskRoll : SjornState { public override int SkillId { get { return 6; } } }
    public sealed class IronboundRoll : SjornState { public override int SkillId { get { return 7; } } }
    public sealed class AvalancheRoll : SjornState { public override int SkillId { get { return 8; } } }
    public sealed class Skybreaker : SjornState { public override int SkillId { get { return 9; } } }
    public sealed class CometBound : SjornState { public override int SkillId { get { return 10; } } }
    public sealed class Faultline : SjornState { public override int SkillId { get { return 11; } } }
}
