/*
 * Defines two skill states. VoidBlink sinks the model base 1.8 units and raises it back over
 * EmergeDuration with a smoothstep. On the server it moves the body up to Distance along the
 * flattened move or aim direction, stopping short of world geometry, snaps the destination to the
 * ground, grants brief invincibility and spawns a ground-zone projectile there. SingularityCast
 * scales its duration by attack speed and fires one singularity projectile at 18% of it, aimed at
 * a target, a surface or a fixed point.
 */
using EntityStates;
using Zenlelin.Pantheon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Habeas;
public sealed class VoidBlink : BaseSkillState {
	internal const float Distance = 12f;
	internal const float EmergeDuration = .35f;
	Transform modelBase;
	Vector3 originalModelPosition;
	WingAnimation wings;

	public override void OnEnter() {
		base.OnEnter();
		GetModelTransform().GetComponent<HabeasPose>()?.BeginBlink(EmergeDuration);
		wings = GetModelTransform() ? GetModelTransform().GetComponent<WingAnimation>() : null;
		if (wings) wings.BeginBlink();
		modelBase = characterBody.modelLocator ? characterBody.modelLocator.modelBaseTransform : null;
		if (modelBase) {
			originalModelPosition = modelBase.localPosition;
			modelBase.localPosition = originalModelPosition + Vector3.down * 1.8f;
		}
		FeedbackAudio.Play(gameObject, "Play_voidman_R_pop", .12f, "cast");
		if (!NetworkServer.active) return;
		// Without movement input the aim direction is used; both are flattened, so aiming straight
		// up leaves a near-zero vector and the fallback below uses the facing direction.
		var move = Vector3.ProjectOnPlane(inputBank.moveVector.sqrMagnitude > .001f ? inputBank.moveVector : inputBank.aimDirection, Vector3.up);
		var direction = move.normalized;
		if (direction.sqrMagnitude < .01f) direction = characterDirection.forward;
		var origin = characterBody.footPosition;
		var capsule = GetComponent<CapsuleCollider>(); var bounds = capsule ? capsule.bounds : new Bounds(characterBody.corePosition, new Vector3(1f, 2f, 1f));
		// The cast capsule uses 95% of the wider horizontal extent, at least 0.3, and the top
		// sphere is clamped so it never sits below the bottom one.
		float radius = Mathf.Max(.3f, Mathf.Max(bounds.extents.x, bounds.extents.z) * .95f);
		var bottom = new Vector3(bounds.center.x, bounds.min.y + radius + .05f, bounds.center.z);
		var top = new Vector3(bounds.center.x, Mathf.Max(bottom.y, bounds.max.y - radius), bounds.center.z);
		// A wall hit at 5 units gives 4.9, leaving a small gap; no hit gives the full 12.
		float distance = Physics.CapsuleCast(bottom, top, radius, direction, out var hit, Distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? Mathf.Max(0f, hit.distance - .1f) : Distance;
		var destination = origin + direction * distance;
		// Probes from half a unit above down to 20 units; with no ground found, the unsnapped
		// point is kept.
		if (Physics.Raycast(destination + Vector3.up * .5f, Vector3.down, out var ground, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) destination = ground.point;
		characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, EmergeDuration);
		TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs {
			body = characterBody, targetPosition = destination, forceOutOfVehicle = true,
			teleportMinions = false, resetStateMachines = false
		});
		if (characterMotor) characterMotor.velocity = Vector3.zero;
		ProjectileManager.instance.FireProjectile(Content.GroundZoneProjectile, destination + Vector3.up * .05f,
			Quaternion.identity, gameObject, 0f, 0f, false);
	}

	public override void FixedUpdate() {
		base.FixedUpdate();
		// At half of EmergeDuration, SmoothStep gives 0.5, so the model sits 0.9 units below its
		// original position.
		if (modelBase) modelBase.localPosition = originalModelPosition + Vector3.down * (1.8f * (1f - Mathf.SmoothStep(0f, 1f, fixedAge / EmergeDuration)));
		if (isAuthority && fixedAge >= EmergeDuration) outer.SetNextStateToMain();
	}
	public override void OnExit() {
		GetModelTransform().GetComponent<HabeasPose>()?.EndAction(2);
		if (modelBase) modelBase.localPosition = originalModelPosition;
		// Wings are cancelled only when the state ends before emergence completes.
		if (wings && fixedAge < EmergeDuration) wings.CancelBlink();
		base.OnExit();
	}
	public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
}
public sealed class SingularityCast : HabeasSkillState {
	float duration;
	bool fired;
	public override void OnEnter() {
		base.OnEnter();
		StartAimMode(1f);
		// Attack speed 1.4 gives 0.5 seconds, firing at 0.09 seconds; the 0.01 floor prevents
		// division by zero.
		duration = .70f / Mathf.Max(.01f, attackSpeedStat);
		GetModelTransform().GetComponent<HabeasPose>()?.BeginCast(true, duration);
	}
	void Fire() {
		FeedbackAudio.Play(gameObject, "Play_nullifier_attack1_summon", .12f, "cast");
		if (!isAuthority) return;
		var ray = GetAimRay(); var target = Combat.Target(characterBody, ray, 50f);
		// Aims at the target's core, else 1.5 units off the hit surface along its normal, else 25
		// units down the aim ray.
		var point = target ? target.corePosition : Physics.Raycast(ray, out var hit, 45f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point + hit.normal * 1.5f : ray.GetPoint(25f);
		ProjectileManager.instance.FireProjectile(Content.SingularityProjectile, point, Quaternion.identity,
			gameObject, damageStat * Plugin.SingularityDamage.Value, 0f, RollCrit());
	}
	public override void FixedUpdate() {
		base.FixedUpdate();
		// The flag makes the shot fire once; every instance plays the sound, but only the
		// authority spawns the projectile.
		if (!fired && fixedAge >= duration * .18f) { fired = true; Fire(); }
		if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
	}
	public override void OnExit() {
		GetModelTransform().GetComponent<HabeasPose>()?.EndAction(3);
		base.OnExit();
	}
	public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
}
