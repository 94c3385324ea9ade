/*
 * Runs test probes for two families of scenarios, chosen by current[2], and records their results
 * in fields shared across this partial MonoBehaviour. For the dash-guard scenarios, a hook around
 * MeltatixDashGuard.FixedUpdate moves a live enemy projectile into the guard's reach, and a direct
 * probe sends three crafted hits into the target's health component. For the chain scenarios,
 * ObserveRelease076 latches the javelin windup and release poses. CheckRelease076 folds the flags,
 * counters and lists into one pass value, so it must run after the probes and the observer. The
 * Animation072 helpers run only under a command-line switch; they drive the target's input by
 * phase and note a render callback.
 */
using BepInEx;
using RoR2;
using RoR2.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using R2API;
using System;
using System.Linq;

namespace Zenlelin.Pantheon;
sealed partial class ValidationMin2Peers : MonoBehaviour {
	/// <summary>
	/// Installs the detour only on the host during the ShieldCharge scenario. The hook object is
	/// kept in guard076Hook, and the lambda checks its conditions again on every guard tick.
	/// </summary>
	private void InstallRelease076PhysicalProbe() {
		if (!host || current==null || current[2]!="anim-076-guard-ShieldCharge") return;
		// Runs around every MeltatixDashGuard.FixedUpdate, but only acts on the server, on the
		// target's own guard, in this scenario, while the dash guard is active.
		guard076Hook=new MonoMod.RuntimeDetour.Hook(typeof(Zenlelin.Meltatix.MeltatixDashGuard).GetMethod("FixedUpdate", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic), new Action<Action<Zenlelin.Meltatix.MeltatixDashGuard>, Zenlelin.Meltatix.MeltatixDashGuard>((original, guard) => {bool release=UnityEngine.Networking.NetworkServer.active && target && guard && guard.gameObject==target.gameObject && current!=null && current[2]=="anim-076-guard-ShieldCharge" && Zenlelin.Meltatix.MeltatixDashGuard.Active(target);
			// The setup runs once: it needs the enemy and the incoming projectile, and
			// physical076Spawned has not been set yet.
			if(release && !physical076Spawned && enemy076 && incoming076) {
				var scan=typeof(Zenlelin.Meltatix.MeltatixDashGuard).GetField("nextScan", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
				// If the private nextScan field cannot be found, the value becomes +infinity, so
				// the time check below never passes and no projectile is placed.
				float nextScan=scan==null ? float.PositiveInfinity : (float)scan.GetValue(guard);
				// The projectile counts as armed only when at least one of its colliders is
				// enabled and active in the hierarchy, so the guard's scan could see it.
				bool armed=incoming076.GetComponentsInChildren<UnityEngine.Collider>().Any(c=>c.enabled && c.gameObject.activeInHierarchy);
				// Waiting until fixedTime reaches the guard's own nextScan means the projectile is
				// placed on a tick where the original FixedUpdate is about to scan.
				if(armed && UnityEngine.Time.fixedTime>=nextScan) {
					physical076Spawned=true;
					UnityEngine.Vector3 aim=target.inputBank.aimDirection.normalized;
					// Yaws the aim 75° around world up. For a level aim, the projectile sits 75°
					// off the front, which is the angle the log reports.
					UnityEngine.Vector3 dir=UnityEngine.Quaternion.Euler(0f,75f,0f)*aim;
					// Puts the projectile 3 units from the target's core, facing back toward it,
					// so it approaches from inside the 4-unit checks used below.
					incoming076.transform.SetPositionAndRotation(target.corePosition+dir*3f, Util.QuaternionSafeLookRotation(-dir));
					incoming076.GetComponent<RoR2.Projectile.ProjectileSimple>().desiredForwardSpeed=10f;
					var body=incoming076.GetComponent<UnityEngine.Rigidbody>();
					if(body) body.velocity=-dir*10f;
					// Pushes the moved transform into the physics scene, so overlap queries made
					// in this same tick see the new position.
					UnityEngine.Physics.SyncTransforms();
					var controller=incoming076.GetComponent<RoR2.Projectile.ProjectileController>();
					var identity=incoming076.GetComponent<UnityEngine.Networking.NetworkIdentity>();
					// Eligible means a networked projectile (netId not 0) that Deflection accepts,
					// still owned by the enemy body, and closer than 4 units to the core.
					physical076Eligible=controller && identity && identity.netId.Value!=0u && Zenlelin.Meltatix.Deflection.Eligible(controller) && controller.owner==enemy076.GetBody().gameObject && UnityEngine.Vector3.Distance(target.corePosition, controller.transform.position)<4f;
					Write("RELEASE076 approaching native physical projectile actor=" + target.netId + " projectile=" + (identity?identity.netId.ToString():"none") + " angle=" + UnityEngine.Vector3.Angle(aim,dir) + " distance=3 nativeStartReady=" + armed + " eligibleHostile=" + physical076Eligible);
				}
			}
			// Logs detailed before/after state for only the first three guard ticks after
			// placement, to keep the log short.
			bool trace=release && physical076Spawned && physical076Diagnostics<3;
			if(trace) TraceRelease076Physical(guard, "before");
			original(guard);
			if(trace) { TraceRelease076Physical(guard, "after"); physical076Diagnostics++; }
			// Checked after the original tick. A projectile that now belongs to the target, is on
			// its team and can no longer be parried counts as redirected.
			if(release && incoming076) {
				var controller=incoming076.GetComponent<RoR2.Projectile.ProjectileController>();
				// The |= keeps the flag true once it has been seen, even if the projectile is
				// destroyed on a later tick.
				physical076Redirected|=controller && controller.owner==target.gameObject && controller.teamFilter.teamIndex==target.teamComponent.teamIndex && !controller.CanBeParried;
			}
		 }));
	}
	private void TraceRelease076Physical(Zenlelin.Meltatix.MeltatixDashGuard guard, string point) {
		// A destroyed projectile is reported and nothing else is checked, because every later read
		// needs its components.
		if(!incoming076) {Write("RELEASE076 physical diagnostic " + point + " projectileDestroyed=True");return;}
		var controller=incoming076.GetComponent<RoR2.Projectile.ProjectileController>();
		var body=incoming076.GetComponent<UnityEngine.Rigidbody>();
		int mask=LayerIndex.projectile.mask | LayerIndex.projectileWorldOnly.mask | LayerIndex.projectilePierce.mask;
		// Searches a 4-unit sphere on the three projectile layers, including triggers, much like a
		// guard scan would; results go into the reused physical076Nearby buffer.
		int overlapped=UnityEngine.Physics.OverlapSphereNonAlloc(target.corePosition, 4f, physical076Nearby, mask, UnityEngine.QueryTriggerInteraction.Collide);
		bool realMaskIncludes=false;
		// Looks for the probe projectile's own controller among the hits, and clears each used
		// slot so the buffer holds no stale references.
		for(int i=0;i<overlapped;i++){realMaskIncludes|=physical076Nearby[i] && physical076Nearby[i].GetComponentInParent<RoR2.Projectile.ProjectileController>()==controller;physical076Nearby[i]=null;}
		var vector=incoming076.transform.position-target.corePosition;
		bool blocked=UnityEngine.Physics.Linecast(target.corePosition, incoming076.transform.position, out var worldHit, LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore);
		var colliders=string.Join(",", incoming076.GetComponentsInChildren<UnityEngine.Collider>(true).Select(c=>c.name+":enabled="+c.enabled+":active="+c.gameObject.activeInHierarchy+":layer="+c.gameObject.layer));
		var scan=typeof(Zenlelin.Meltatix.MeltatixDashGuard).GetField("nextScan", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
		// frontDot uses normalized vectors (1 means straight ahead of the aim). approachDot is not
		// normalized, so its size grows with distance.
		Write("RELEASE076 physical diagnostic " + point + " fixed=" + UnityEngine.Time.fixedTime + " nextScan=" + (scan==null ? "missing" : scan.GetValue(guard)) + " active=" + Zenlelin.Meltatix.MeltatixDashGuard.Active(target) + " includedInRealMask=" + realMaskIncludes + " overlapCount=" + overlapped + " eligible=" + Zenlelin.Meltatix.Deflection.Eligible(controller) + " owner=" + (controller.owner?controller.owner.name:"none") + " distance=" + vector.magnitude + " frontDot=" + UnityEngine.Vector3.Dot(target.inputBank.aimDirection.normalized, vector.normalized) + " approachDot=" + UnityEngine.Vector3.Dot(incoming076.transform.forward, -vector) + " worldBlocked=" + blocked + " blocker=" + (blocked && worldHit.collider?worldHit.collider.name:"none") + " velocity=" + (body?body.velocity.ToString():"none") + " colliders=" + colliders);
	}
	private void ProbeRelease076Guard() {
		// Server only; the target, the enemy master and the reusable inflictor object must all
		// exist.
		if(!UnityEngine.Networking.NetworkServer.active || !target || !enemy076 || !inflictor076) return;
		var enemy=enemy076.GetBody();
		var shield=target.GetComponent<Zenlelin.Meltatix.ShieldController>();
		var progress=target.GetComponent<Zenlelin.Meltatix.MeltatixProgress>();
		// Saves the HiddenInvincibility stack count, then strips every timed and untimed stack so
		// the test hits can actually land; the count is restored at the end.
		int invulnerable=target.GetBuffCount(RoR2.RoR2Content.Buffs.HiddenInvincibility);
		target.ClearTimedBuffs(RoR2.RoR2Content.Buffs.HiddenInvincibility);
		while(target.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility)) target.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
		// Clears any riposte buff left over, so RiposteReady afterwards reflects only this probe's
		// block.
		target.ClearTimedBuffs(Zenlelin.Meltatix.CombatContent.RiposteBuff);
		uint realHits=(uint)(progress ? progress.ProtectiveHits : 0);
		var aim=target.inputBank.aimDirection.normalized;
		// Pointing the inflictor along the aim makes the hit come from behind the target, which
		// the guard should not block.
		inflictor076.transform.rotation=RoR2.Util.QuaternionSafeLookRotation(aim);var damage=GuardDamage076(enemy, RoR2.DamageType.Generic);
		float before=target.healthComponent.health;
		target.healthComponent.TakeDamage(damage);
		// The rear hit passes only if it was accepted, health dropped, and no riposte was armed.
		rear076=!damage.rejected && target.healthComponent.health<before && !shield.RiposteReady;
		int generation=shield.GuardGeneration;
		shield.EndGuard();
		// EndGuard must not end the dash guard: the shield should still be guarding with the same
		// generation number, which shows the two guards are separate.
		independent076=shield.Guarding && shield.GuardGeneration==generation;
		var wide=UnityEngine.Quaternion.Euler(0f,75f,0f)*aim;
		// The inflictor faces back along the aim yawed 75°, so this hit arrives from the wide
		// front side.
		inflictor076.transform.rotation=RoR2.Util.QuaternionSafeLookRotation(-wide);
		var wideDamage=GuardDamage076(enemy, RoR2.DamageType.Generic);
		int blockedBefore=shield.BlockedHitCount;
		target.healthComponent.TakeDamage(wideDamage);
		// A correct block rejects the damage, adds exactly one to BlockedHitCount and arms the
		// riposte.
		blocked076=wideDamage.rejected && shield.BlockedHitCount==blockedBefore+1 && shield.RiposteReady;
		// Expects exactly one protective hit credited across the rear and wide hits, meaning only
		// the blocked one counted.
		realCredit076=progress && progress.ProtectiveHits==realHits+1;
		var bypassDamage=GuardDamage076(enemy, RoR2.DamageType.BypassBlock);
		target.healthComponent.TakeDamage(bypassDamage);
		// A BypassBlock hit must go through even while guarding.
		bypass076=!bypassDamage.rejected;
		// Adds back the saved number of HiddenInvincibility stacks as plain buffs; any timers they
		// had are not restored.
		for(int i=0;i<invulnerable;i++) target.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
		Write("RELEASE076 authoritative guard phase=" + current[2] + " wide75=" + blocked076 + " rearDamage=" + rear076 + " bypass=" + bypass076 + " independent=" + independent076 + " realCredit=" + realCredit076);
	}
	/// <summary>
	/// Fixed 10 damage with proc coefficient 0 at the target's core, so the hits trigger no item
	/// procs or damage over time.
	/// </summary>
	private DamageInfo GuardDamage076(CharacterBody enemy, DamageType type)=>new DamageInfo{attacker=enemy.gameObject, inflictor=inflictor076, damage=10f, procCoefficient=0f, position=target.corePosition, dotIndex=DotController.DotIndex.None, damageType=type};
	private void ObserveRelease076() {
		// Only in chain scenarios; looks for a state machine whose current state is a SwordSwing,
		// then the pose and identity components on the model.
		if(!target || current==null || !Chain076(current[2])) return;var machine=target.GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.state is Zenlelin.Meltatix.SwordSwing);var sword=machine?machine.state as Zenlelin.Meltatix.SwordSwing:null;var holder=target.modelLocator?target.modelLocator.modelTransform:null;var pose=holder?holder.GetComponent<Zenlelin.Meltatix.MeltatixPose>():null;var identity=holder?holder.GetComponent<Zenlelin.Meltatix.MeltatixModelIdentity>():null;
		if(sword!=null && sword.IsSpear && pose && pose.ActiveRetargetClip=="javelin" && identity && identity.HeldJavelin) {
			// Windup is latched while the swing has not fired and the held javelin is visible.
			// Release is latched after firing, once the javelin object is switched off itself.
			windup076|=!sword.Fired && identity.HeldJavelin.activeInHierarchy;
			release076|=sword.Fired && !identity.HeldJavelin.activeSelf;
		}
	}
	private bool CheckRelease076() {
		// Expects current[2] and target to be set. Every scenario needs stats076 and at least one
		// exit; owner is true on the peer with effective authority over the target.
		string scenario=current[2]; bool owner=Util.HasEffectiveAuthority(target.gameObject);bool pass=stats076 && exited076>0;
		if(Chain076(scenario)) {
			// Phase order must be two full 0,1,2 cycles. Only the owning peer has to see all six
			// commands issued and accepted.
			pass&=phases076.SequenceEqual([0,1,2,0,1,2]) && (!owner || (issued076==6 && accepted076==6));
			pass&=projectiles076.Count==2;
			// The windup/release poses are required only at speed 1.
			if(Speed076(scenario)==1f) pass&=windup076 && release076;
			// On the host, the six server hits must be two projectile hits and four melee hits,
			// each with proc 1 and damage within 0.01 of target.damage × SwordDamage.
			if(host) pass&=hits076.Count==6 && hits076.Count(h=>h.Projectile)==2 && hits076.Count(h=>!h.Projectile)==4 && hits076.All(h=>h.Proc==1f && Mathf.Abs(h.Damage-target.damage*Zenlelin.Meltatix.CombatTuning.SwordDamage.Value)<.01f);
			Write("RELEASE076 default chain phase=" + scenario + " actualPhases=" + string.Join(",", phases076) + " issued=" + issued076 + " accepted=" + accepted076 + " serverHits=" + hits076.Count + " projectiles=" + projectiles076.Count + " pilumWindup=" + windup076 + " pilumRelease=" + release076 + " pass=" + pass);
		} else {
			// Dash-guard scenarios need the guard to be entered and cleaned up. The owner must
			// have issued and accepted exactly one command.
			pass&=enteredGuard076 && cleanedGuard076 && (!owner || (issued076==1 && accepted076==1));
			if(host) {
				pass&=blocked076 && rear076 && bypass076 && independent076 && realCredit076;
				// The physical projectile checks apply only in the ShieldCharge scenario, the only
				// one where the hook is installed.
				if(scenario=="anim-076-guard-ShieldCharge") pass&=physical076Spawned && physical076Eligible && physical076Redirected;
			}
			Write("RELEASE076 dash guard phase=" + scenario + " entered=" + enteredGuard076 + " cleanup=" + cleanedGuard076 + " physicalSpawned=" + physical076Spawned + " physicalEligible=" + physical076Eligible + " physicalRedirected=" + physical076Redirected + " pass=" + pass);
		}
		return pass;
	}
	/// <summary>
	/// Reads the process command line each time it is accessed.
	/// </summary>
	static bool Animation072Requested => System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--pantheon-net-animation072");
	private void ProtectAnimation072NativePlayer() {
		if(!Animation072Requested || !host || !NetworkServer.active) return;
		var connection=AuthenticatedRemote();
		// Finds the NetworkUser whose client connection is the authenticated remote one, and then
		// that user's body.
		var user=connection==null?null:NetworkUser.readOnlyInstancesList.FirstOrDefault(u=>u && u.connectionToClient==connection);
		var body=user && user.master?user.master.GetBody():null;
		// Adds a single HiddenInvincibility stack only when the body has none, so repeated calls
		// do not stack it.
		if(body && !body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
	}
	private void Animation072CommandChanged() {
		// A new command resets the skill counters and seen-state flags, and logs UTC, game time
		// and realtime so peers' logs can be lined up.
		if(!Animation072Requested) return;animationSkillExecutions=0;animationNextSkill=0f;animationPhase=current[2];animationSawPrimaryState=animationSawInterruptionExit=false;Write("ANIMATION072 COMMAND utc=" + DateTime.UtcNow.ToString("o") + " nativeTime=" + Time.time.ToString("F6") + " realtime=" + Time.realtimeSinceStartup.ToString("F6") + " command=" + string.Join("|", current));
	}
	private void Animation072OwnerInput() {
		if(!Animation072Requested || !target || current==null) return;
		var phase=current[2];var age=Time.realtimeSinceStartup-commandAt;
		if(phase=="walk") target.inputBank.moveVector=UnityEngine.Vector3.forward*.45f;
		// Aim yaws 90° per second since the command. For example, at age 1.5 s it points 135° from
		// world forward.
		if(phase=="turn") target.inputBank.aimDirection=UnityEngine.Quaternion.Euler(0f,age*90f,0f)*UnityEngine.Vector3.forward;
		if(phase=="attack-moving") target.inputBank.moveVector=UnityEngine.Vector3.forward*.45f;
		bool pressSkills=Animation072SkillsRequested && phase=="attack-fast";
		// In held-readiness mode, stops pressing once the command has been acknowledged.
		if(pressSkills && acknowledged) return;
		// Every attack- phase except attack-fast-prepare presses primary: every frame in held
		// mode, otherwise at most once every 0.65 s of realtime.
		if(phase!="attack-fast-prepare" && phase.StartsWith("attack-", StringComparison.Ordinal) && target.skillLocator && target.skillLocator.primary && (pressSkills || Time.realtimeSinceStartup>=animationNextSkill)) {
			animationNextSkill=Time.realtimeSinceStartup+.65f;bool accepted=target.skillLocator.primary.ExecuteIfReady();if(accepted) animationSkillExecutions++;
			// In held mode only accepted presses are logged; otherwise every attempt is logged.
			if((!pressSkills) || accepted) Write("ANIMATION072 SKILL primary accepted=" + accepted + " executions=" + animationSkillExecutions + " body=" + target.netId + " phase=" + phase + " age=" + age.ToString("F6") + " nativeTime=" + Time.time.ToString("F6") + " actualAttackSpeed=" + target.attackSpeed + " heldReadinessPolling=" + pressSkills);
		}
			// The interrupt check runs on a later frame than the press. It needs executions == 1
			// and at least 0.15 s since the accepted primary.
			if(phase=="interrupt" && Time.realtimeSinceStartup-animationPrimaryStartedAt>=.15f && animationSkillExecutions==1) {
				var primary=target.skillLocator?target.skillLocator.primary:null; var machine=primary && primary.skillDef ? target.GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.customName==primary.skillDef.activationStateMachineName) : null;
				var expected=primary && primary.skillDef?primary.skillDef.activationState.stateType:null; bool matches=machine && machine.state!=null && expected!=null && expected.IsInstanceOfType(machine.state); Check(matches,"ANIMATION072 interrupt exact primary actually active before native request age=" + age.ToString("F6") + " expected=" + expected + " actual=" + (machine && machine.state!=null?machine.state.GetType().FullName:"none"));
				// On a match, only a switch to the main state is requested, so the state logged as
				// before is still the skill state. Setting -1 on a mismatch stops both the press
				// and the check from running again.
				if(matches) { machine.SetNextStateToMain(); animationSkillExecutions=2; Write("ANIMATION072 effective owner requested native interruption before=" + machine.state.GetType().FullName + " age=" + age.ToString("F6") + " nativeTime=" + Time.time.ToString("F6")); } else animationSkillExecutions=-1;
		}
		// The first interrupt-phase press that is accepted sets executions to 1 and starts the
		// 0.15 s timer used above.
		if(phase=="interrupt" && animationSkillExecutions==0 && target.skillLocator && target.skillLocator.primary && target.skillLocator.primary.ExecuteIfReady()) { animationSkillExecutions=1; animationPrimaryStartedAt=Time.realtimeSinceStartup; Write("ANIMATION072 interrupt primary accepted phaseAge=" + age.ToString("F6") + " nativeTime=" + Time.time.ToString("F6")); }
	}
	private void Animation072PostRender(RoR2.SceneCamera scene) {
		// Sets animationCallback only for the animation rig's own scene camera while drawing is
		// on; other cameras are ignored.
		if(!animationDrawing || !animationRig || scene.cameraRigController!=animationRig || scene.camera!=animationRig.sceneCam) return;
		animationCallback=true;
	}
}
