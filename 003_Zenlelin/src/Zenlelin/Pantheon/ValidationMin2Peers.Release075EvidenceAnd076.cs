/*
 * Gathers and judges evidence for the release 075 and 076 peer animation phases of a validation
 * run. For 075, ObserveRelease075PeerEvidence is sampled many times during a phase and only ever
 * turns release075 flags on, and CheckRelease075PeerEvidence then applies per-state requirements
 * to those flags and logs one summary line. For 076, the host-side coroutine spawns a stationary,
 * very high-health Merc enemy and records the damage that reaches it. PrepareRelease076Skill, on
 * the side with authority, swaps in the matching native skill, adjusts stats and issues casts.
 * Hooks record state entries and exits and projectile ids, and CleanupRelease076Fixtures and
 * ResetRelease076Local undo all of this between phases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AK.Wwise;
using BepInEx;
using EntityStates;
using EntityStates.Merc;
using MonoMod.RuntimeDetour;
using Zenlelin.Pantheon;
using Zenlelin.Meltatix;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    internal sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        /// <summary>
        /// Flags are OR-accumulated, so anything seen in a single sample stays true until reset
        /// elsewhere. The age windows check that a buff is present early in the state and gone late
        /// in it.
        /// </summary>
        private void ObserveRelease075PeerEvidence(string phase,float age)
        {
            if(!animationExecutedDefinition||animationExpectedState==null)return;
            string state=animationExpectedState.Name;
            // This barrier check sits above the release 075 gate, so ShieldGuard barrier evidence
            // is gathered even when those peers were not requested.
            if(state=="ShieldGuard"&&age>.5f&&age<1.5f)release075Persistent|=target.healthComponent.barrier>0f;
            if(!Release075PeersRequested||!phase.StartsWith("anim-075-",StringComparison.Ordinal))return;
            // Vector3.zero marks the start as not yet recorded. Travel keeps the largest distance
            // from that start, so moving 4 units out and then back to 1 still leaves 4.
            if(release075Start==Vector3.zero)release075Start=target.footPosition;
            release075Travel=Mathf.Max(release075Travel,Vector3.Distance(release075Start,target.footPosition));
            var model=target.modelLocator?target.modelLocator.modelTransform:null;
            // Each model behaviour is searched by reflection for an ActiveRetargetClip property.
            // Only a behaviour whose clip matches the expected one ("pilum" for PinningPilum,
            // otherwise "javelin") goes on to be checked.
            if(model)foreach(var behaviour in model.GetComponents<MonoBehaviour>()){
                if(!behaviour)continue;
                var type=behaviour.GetType();
                var clip=type.GetProperty("ActiveRetargetClip",flags);
                var expected=state=="PinningPilum"?"pilum":"javelin";
                if(clip?.GetValue(behaviour,null) as string!=expected)continue;
                // The Fired property is read from whichever state machine is running the expected
                // state. A false sample sets windup and a true one sets release, so both flags
                // need samples taken before and after the throw.
                var machine=target.GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.state!=null&&animationExpectedState.IsInstanceOfType(m.state));
                var fired=machine?machine.state.GetType().GetProperty("Fired",flags):null;
                if(fired==null)continue;
                bool requested=(bool)fired.GetValue(machine.state,null);
                release075Windup|=!requested;
                release075Release|=requested;
            }
            // Projectile evidence is a networked projectile (non-zero netId) owned by the target,
            // or an owned visual of kind 2 or 5.
            release075Projectile|=FindObjectsOfType<ProjectileController>().Any(p=>p&&p.owner==target.gameObject&&p.GetComponent<UnityEngine.Networking.NetworkIdentity>()&&p.GetComponent<UnityEngine.Networking.NetworkIdentity>().netId.Value!=0);
            var own=target.GetComponent<PantheonCombatController>();
            if(own)release075Projectile|=own.OwnedVisuals.Any(v=>v&&(v.Kind==2||v.Kind==5));
            // Soldier and rally evidence need exactly ten live bodies carrying MeltatixSoldier;
            // nine or eleven set neither flag.
            var live=CharacterBody.readOnlyInstancesList.Where(b=>b&&b.GetComponent<Zenlelin.Meltatix.MeltatixSoldier>()).ToArray();
            release075Soldiers|=live.Length==10;
            release075Rally|=live.Length==10&&live.All(b=>Release075Buff(b,"LegionRally"));
            // After 5.8 s of RallyStep, expiry means every one of the ten soldiers has lost
            // LegionRally.
            if(state=="RallyStep"&&age>5.8f)release075Expired|=live.Length==10&&live.All(b=>!Release075Buff(b,"LegionRally"));
            if(state=="ShieldCounter"){
                if(age>.5f&&age<2f)release075Persistent|=Release075Buff(target,"FormationProtection");
                if(age>6.5f)release075Expired|=!Release075Buff(target,"FormationProtection");
            }
            if(state=="StandardOfResolve"){
                if(age>1f&&age<3f)release075Persistent|=Release075Buff(target,"Resolve");
                // Resolve counts as expired only once the buff is gone and no projectile owned by
                // the target carries a ResolveBanner.
                if(age>8.7f)release075Expired|=!Release075Buff(target,"Resolve")&&!FindObjectsOfType<ProjectileController>().Any(p=>p&&p.owner==target.gameObject&&p.GetComponent<ResolveBanner>());
            }
            if(state=="Deflection"){
                if(age>.5f&&age<2f)release075Persistent|=Release075Buff(target,"ProjectileWard");
                if(age>4.5f)release075Expired|=!Release075Buff(target,"ProjectileWard");
            }
        }
        /// <summary>
        /// Returns true for phases outside release 075 scope, for edge phases, and for states with
        /// no rule. Otherwise requirements are ANDed, and one state can meet several rules:
        /// RallyStep needs travel, rally and expiry.
        /// </summary>
        private bool CheckRelease075PeerEvidence(string phase)
        {
            if(!Release075PeersRequested||!phase.StartsWith("anim-075-",StringComparison.Ordinal))return true;
            if(IsRelease075EdgePhase(phase))return true;
            string state=Release075State(phase);bool ok=true;
            if(state=="LegionCombination"||state=="JavelinThrow"||state=="PinningPilum")ok&=release075Windup&&release075Release&&release075Projectile;
            if(state.StartsWith("Skill",StringComparison.Ordinal))ok&=release075Projectile;
            // These movement states must have carried the target more than 3 units from the first
            // sampled position.
            if(state=="ShieldCharge"||state=="RallyStep"||state=="Breach"||state=="Interpose")ok&=release075Travel>3f;
            if(state=="ShieldGuard")ok&=release075Persistent;
            // The last active age of the cast must be under 1.3 s for StandardOfResolve and under
            // 0.8 s for the other two states.
            if(state=="ShieldCounter"||state=="Deflection"||state=="StandardOfResolve")ok&=release075Persistent&&release075Expired&&animationCastLastActiveAge<(state=="StandardOfResolve"?1.3f:.8f);
            if(state=="LegionCall")ok&=release075Soldiers;
            if(state=="RallyStep")ok&=release075Rally&&release075Expired;
            Write("RELEASE075 peer phase="+phase+" pass="+ok+" persistent="+release075Persistent+" expired="+release075Expired+" spearWindup="+release075Windup+" spearRelease="+release075Release+" projectile="+release075Projectile+" travel="+release075Travel+" tenSoldiers="+release075Soldiers+" rally="+release075Rally);
            return ok;
        }
        /// <summary>
        /// Both the 072 skills option and the --pantheon-peer-release076 command-line switch are
        /// required.
        /// </summary>
        private static bool Release076PeersRequested=>Animation072SkillsRequested&&Environment.GetCommandLineArgs().Contains("--pantheon-peer-release076");
        private static bool IsRelease076Phase(string phase)=>Release076PeersRequested&&phase.StartsWith("anim-076-",StringComparison.Ordinal);
        private static bool Chain076(string phase)=>phase.StartsWith("anim-076-chain-",StringComparison.Ordinal);
        /// <summary>
        /// The phase suffix chooses the attack speed: "anim-076-chain-1000" gives 1000,
        /// "anim-076-chain-20" gives 20, and anything else gives 1.
        /// </summary>
        private static float Speed076(string phase)=>phase.EndsWith("1000",StringComparison.Ordinal)?1000:phase.EndsWith("20",StringComparison.Ordinal)?20:1;
        /// <summary>
        /// Guard phases last 3 s. A chain phase gets 8 s at speed 1 and 3.5 s at speed 20 or 1000.
        /// </summary>
        private static float Release076PhaseDuration(string phase)=>!Chain076(phase)?3:Speed076(phase)!=1?3.5f:8;
        /// <summary>
        /// Every chain phase expects SwordSwing. A guard phase removes its prefix, so
        /// "anim-076-guard-Breach" gives "Breach".
        /// </summary>
        private static string State076(string phase)=>Chain076(phase)?"SwordSwing":phase.Substring("anim-076-guard-".Length);
        /// <summary>
        /// The order is fixed: idle, run and stop, then the three chain speeds, then four guard
        /// states, ending with stop.
        /// </summary>
        private List<string> Release076Phases(string hero){
            Check(hero=="meltatix","RELEASE076 requires the isolated Meltatix matrix");
            return new List<string>{"idle","run","stop","anim-076-chain-1","anim-076-chain-20","anim-076-chain-1000","anim-076-guard-ShieldCharge","anim-076-guard-RallyStep","anim-076-guard-Breach","anim-076-guard-Interpose","stop"};
        }
        /// <summary>
        /// Fixtures from the previous phase are removed before the phase check, so a non-076 phase
        /// also leaves none behind.
        /// </summary>
        private IEnumerator Release076HostPrepare(CharacterBody actor,string phase){
            CleanupRelease076Fixtures();
            if(!IsRelease076Phase(phase))yield break;
            var enemyPrefab=BodyCatalog.FindBodyPrefab("MercBody");
            enemy076=Spawn(enemyPrefab,Origin076+Vector3.forward*1.5f);
            var enemy=enemy076?enemy076.GetBody():null;Check(enemy,"RELEASE076 spawned the real native enemy fixture");
            if(!enemy)yield break;
            enemy076.teamIndex=TeamIndex.Monster;enemy.teamComponent.teamIndex=TeamIndex.Monster;
            // Every state machine is pinned to Idle and the motor is disabled, so the enemy
            // neither acts nor moves away from its spot 1.5 units ahead of Origin076.
            foreach(var machine in enemy.GetComponents<EntityStateMachine>()){machine.mainStateType=new SerializableEntityStateType(typeof(Idle));machine.SetNextState(new Idle());}
            if(enemy.characterMotor)enemy.characterMotor.enabled=false;
            // A million health with no regeneration means any hit shows as a measurable drop.
            enemy.baseMaxHealth=1000000f;enemy.baseRegen=enemy.levelRegen=0f;enemy.RecalculateStats();enemy.healthComponent.Networkhealth=enemy.maxHealth;
            // Applies 1 damage every 0.1 s for up to 8 real seconds until health actually falls,
            // which confirms the enemy can take damage.
            var deadline=Time.realtimeSinceStartup+8f;bool ready=false;
            while(!ready&&Time.realtimeSinceStartup<deadline){
                float before=enemy.healthComponent.health;
                enemy.healthComponent.TakeDamage(new DamageInfo{attacker=actor.gameObject,inflictor=actor.gameObject,damage=1,procCoefficient=0,position=enemy.corePosition,dotIndex=DotController.DotIndex.None});
                ready=enemy.healthComponent.health<before;
                if(!ready)yield return new WaitForSecondsRealtime(.1f);
            }
            Check(ready,"RELEASE076 native enemy accepts real readiness damage");
            hits076.Clear();
            // Records only direct (non-DoT) damage above zero from the actor to this enemy.
            // Projectile hits also record the netId of the inflictor.
            damage076=report=>{
                if(report.attackerBody!=actor||report.victimBody!=enemy||report.damageDealt<=0||report.damageInfo.dotIndex!=DotController.DotIndex.None)return;
                var info=report.damageInfo;bool projectile=info.inflictor&&info.inflictor.GetComponent<ProjectileController>();
                if(projectile){var identity=info.inflictor.GetComponent<UnityEngine.Networking.NetworkIdentity>();if(identity&&identity.netId.Value!=0)projectiles076.Add(identity.netId.Value);}
                hits076.Add(new Hit076{Projectile=projectile,Proc=info.procCoefficient,Damage=info.damage});
                Write("RELEASE076 real server damage phase="+phase+" proc="+info.procCoefficient+" projectile="+projectile+" damage="+info.damage);
            };
            GlobalEventManager.onServerDamageDealt+=damage076;
            // Guard phases get a copy of the javelin with its colliders disabled, owned by the
            // enemy, for use as a direction probe.
            if(!Chain076(phase)){
                inflictor076=UnityEngine.Object.Instantiate(Zenlelin.Meltatix.CombatContent.JavelinProjectile);inflictor076.name="Release076NativeDirectionProbe";
                foreach(var collider in inflictor076.GetComponents<Collider>())collider.enabled=false;
                inflictor076.GetComponent<ProjectileController>().Networkowner=enemy.gameObject;
            }
            if(phase=="anim-076-guard-ShieldCharge"){
                // The real javelin is fired from 12 units up and 10 to the right. Each frame its
                // speed and velocity are held at zero until one of its colliders is active, or
                // until 2 s pass.
                incoming076=ProjectileManager.instance.FireProjectileImmediateServer(new FireProjectileInfo{projectilePrefab=Zenlelin.Meltatix.CombatContent.JavelinProjectile,owner=enemy.gameObject,position=Origin076+Vector3.up*12+Vector3.right*10,rotation=Quaternion.identity,damage=5,force=0,crit=false},null,0,(double)Time.time);
                var startDeadline=Time.realtimeSinceStartup+2f;
                while(incoming076&&Time.realtimeSinceStartup<startDeadline){
                    incoming076.GetComponent<ProjectileSimple>().desiredForwardSpeed=0;
                    var rb=incoming076.GetComponent<Rigidbody>();if(rb)rb.velocity=Vector3.zero;
                    if(incoming076.GetComponentsInChildren<Collider>().Any(c=>c.enabled&&c.gameObject.activeInHierarchy))break;
                    yield return null;
                }
                var physicalColliders=incoming076?incoming076.GetComponentsInChildren<Collider>():null;
                bool physicalReady=incoming076&&physicalColliders.Any(c=>c.enabled&&c.gameObject.activeInHierarchy);
                Check(physicalReady,"RELEASE076 physical projectile completes actual native Start with enabled colliders before dash probe");
            }
            yield return new WaitForSecondsRealtime(.3f);
        }
        private void CleanupRelease076Fixtures(){
            // The handler is unsubscribed before anything is destroyed. Fields are nulled, so
            // calling this again does nothing.
            if(damage076!=null){GlobalEventManager.onServerDamageDealt-=damage076;damage076=null;}
            // Only the Destroy call depends on the check; incoming076 is set to null either way.
            if(incoming076)UnityEngine.Networking.NetworkServer.Destroy(incoming076);incoming076=null;
            if(inflictor076)UnityEngine.Object.Destroy(inflictor076);inflictor076=null;
            if(enemy076){enemy076.DestroyBody();UnityEngine.Networking.NetworkServer.Destroy(enemy076.gameObject);enemy076=null;}
        }
        private void ResetRelease076Local(){
            state076Hook?.Dispose();state076Hook=null;projectile076Hook?.Dispose();projectile076Hook=null;guard076Hook?.Dispose();guard076Hook=null;
            // When an override was applied, it is removed and the slot is checked to be back on
            // the exact original skill definition.
            if(override076&&slot076&&definition076){slot076.UnsetSkillOverride(this,definition076,GenericSkill.SkillOverridePriority.Contextual);Check(slot076.skillDef==original076,"RELEASE076 restores the exact native skill definition");}
            override076=false;slot076=null;definition076=original076=null;
            if(stats076Body){stats076Body.baseAttackSpeed=attack076Before;stats076Body.baseCrit=crit076Before;stats076Body.RecalculateStats();}
            // Clears every 076 flag, counter and collection so the next phase starts with no
            // evidence carried over.
            stats076Body=null;prepared076=windup076=release076=enteredGuard076=cleanedGuard076=blocked076=rear076=bypass076=independent076=realCredit076=stats076=false;physical076Spawned=physical076Eligible=physical076Redirected=false;physical076Diagnostics=0;issued076=accepted076=exited076=0;next076=0;phases076.Clear();projectiles076.Clear();
        }
        /// <summary>
        /// This is polled repeatedly. The first call in a phase sets things up, and later calls
        /// issue casts.
        /// </summary>
        private void PrepareRelease076Skill(){
            if(!target||current==null||!IsRelease076Phase(current[2]))return;
            string phase=current[2];bool authority=RoR2.Util.HasEffectiveAuthority(target.gameObject);
            if(!prepared076){
                prepared076=true;stats076Body=target;attack076Before=target.baseAttackSpeed;crit076Before=target.baseCrit;
                // Chain phases run at attack speed 1, 20 or 1000. Crit is zeroed, and the Riposte
                // buff is cleared.
                target.baseAttackSpeed=Chain076(phase)?Speed076(phase):attack076Before;target.baseCrit=0;target.RecalculateStats();
                target.ClearTimedBuffs(Zenlelin.Meltatix.CombatContent.RiposteBuff);
                // The stats check passes only when base health is 280 and base armor is 30 (within
                // .01), full health is at least 280, and the final armor is 30.
                stats076=Mathf.Abs(target.baseMaxHealth-280)<.01f&&Mathf.Abs(target.baseArmor-30)<.01f&&target.healthComponent.fullHealth>=280&&Mathf.Abs(target.armor-30)<.01f;
                Write("RELEASE076 native stats health="+target.baseMaxHealth+"/"+target.healthComponent.fullHealth+" armor="+target.baseArmor+"/"+target.armor+" level="+target.level);
                string stateName=State076(phase);
                // Picks the first of the four skill slots whose family has a variant with an
                // activation state named after the phase state, and takes that variant's
                // definition.
                slot076=new[]{target.skillLocator.primary,target.skillLocator.secondary,target.skillLocator.utility,target.skillLocator.special}.FirstOrDefault(s=>s&&s.skillFamily.variants.Any(v=>v.skillDef&&v.skillDef.activationState.stateType!=null&&v.skillDef.activationState.stateType.Name==stateName));
                definition076=slot076?slot076.skillFamily.variants.Select(v=>v.skillDef).FirstOrDefault(d=>d&&d.activationState.stateType!=null&&d.activationState.stateType.Name==stateName):null;
                if(!slot076||!definition076){Check(false,"RELEASE076 resolves actual native "+stateName+" skill");return;}
                // An override is set only when the matching skill is not already equipped, and
                // Reset later reverses it.
                original076=slot076.skillDef;if(definition076!=original076){slot076.SetSkillOverride(this,definition076,GenericSkill.SkillOverridePriority.Contextual);override076=true;}
                InstallRelease076NativeObservers();
                // Only the authority places the body at Origin076, clears its motion and input,
                // aims forward and resets the default chain.
                if(authority){
                    RoR2.TeleportHelper.TeleportBody(target,Origin076);
                    if(target.characterMotor)target.characterMotor.velocity=UnityEngine.Vector3.zero;
                    target.inputBank.skill1.PushState(false);
                    target.inputBank.moveVector=UnityEngine.Vector3.zero;
                    target.inputBank.aimDirection=UnityEngine.Vector3.forward;
                    if(Chain076(phase))Zenlelin.Meltatix.MeltatixDefaultChain.For(target).ResetChain();
                }
            }
            // Casts wait at least 0.5 s after the command and are spaced at least 0.02 s apart.
            if(!authority||!slot076||Time.realtimeSinceStartup-commandAt<.5f||Time.realtimeSinceStartup<next076)return;
            // Chain phases need six activations and guard phases need one. No cast is made while
            // the machine has a pending state or is still in a casting state, so each cast is a
            // fresh entry.
            int required=Chain076(phase)?6:1;
            if(issued076>=required||!slot076.stateMachine||slot076.stateMachine.HasPendingState()||slot076.stateMachine.state is Zenlelin.Meltatix.SwordSwing||slot076.stateMachine.state is Zenlelin.Meltatix.ShieldCharge||slot076.stateMachine.state is Zenlelin.Meltatix.MeltatixMovementState)return;
            if(Chain076(phase)){
                // Aims at the centre of the hurtbox collider of a monster within 4 units of the
                // origin, while the body itself keeps facing forward.
                var enemy=CharacterBody.readOnlyInstancesList.FirstOrDefault(b=>b&&b.teamComponent&&b.teamComponent.teamIndex==TeamIndex.Monster&&Vector3.Distance(b.footPosition,Origin076)<4);
                if(!enemy)return;
                var collider=enemy.mainHurtBox?enemy.mainHurtBox.collider:null;target.inputBank.aimDirection=((collider?collider.bounds.center:enemy.corePosition)-target.aimOrigin).normalized;if(target.characterDirection)target.characterDirection.forward=Vector3.forward;
            }
            // Stock is refilled before each cast. A cast counts as accepted when stock falls by
            // stockToConsume, for example from 1 to 0 when one is consumed.
            slot076.stock=slot076.maxStock;int stockBefore=slot076.stock;
            if(slot076.ExecuteIfReady()){issued076++;if(slot076.stock==stockBefore-definition076.stockToConsume)accepted076++;next076=Time.realtimeSinceStartup+.02f;Write("RELEASE076 native GenericSkill cast actor="+target.netId+" phase="+phase+" activation="+issued076+" stock="+stockBefore+"->"+slot076.stock);}
        }
        private void InstallRelease076NativeObservers(){
            InstallRelease076PhysicalProbe();
            // Entering and leaving are worked out before the original SetState runs, because
            // machine.state changes once it has run.
            state076Hook=new Hook(typeof(EntityStateMachine).GetMethod("SetState",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance,null,new[]{typeof(EntityState)},null),(Action<Action<EntityStateMachine,EntityState>,EntityStateMachine,EntityState>)((original,machine,next)=>{
                bool scoped=target&&current!=null&&IsRelease076Phase(current[2])&&machine&&machine.gameObject==target.gameObject;
                string state=scoped?State076(current[2]):null;
                bool entering=scoped&&next!=null&&next.GetType().Name==state;
                bool leaving=scoped&&machine.state!=null&&machine.state.GetType().Name==state&&!entering;
                original(machine,next);
                if(entering){
                    // A SwordSwing entry records its chain index. Other entries record whether the
                    // dash guard is active with the shield guarding, and on the host they also run
                    // the guard probe.
                    if(machine.state is Zenlelin.Meltatix.SwordSwing swing){phases076.Add(swing.ChainIndex);Write("RELEASE076 actual default phase="+swing.ChainIndex+" actor="+target.netId);}
                    else {
                        enteredGuard076|=Zenlelin.Meltatix.MeltatixDashGuard.Active(target)&&target.GetComponent<Zenlelin.Meltatix.ShieldController>().Guarding;
                        if(host)ProbeRelease076Guard();
                    }
                }
                // Every exit from the phase state is counted. Guard phases also record cleanup
                // once the dash guard and the shield guarding are both off.
                if(leaving){exited076++;if(!Chain076(current[2]))cleanedGuard076|=!Zenlelin.Meltatix.MeltatixDashGuard.Active(target)&&!target.GetComponent<Zenlelin.Meltatix.ShieldController>().Guarding;}
            }));
            // After the native PreStartClient runs, records the netIds of projectiles owned by the
            // target during chain phases, leaving out prediction copies.
            projectile076Hook=new Hook(typeof(ProjectileController).GetMethod("PreStartClient",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance),(Action<Action<ProjectileController>,ProjectileController>)((original,projectile)=>{
                original(projectile);
                if(!target||current==null||!IsRelease076Phase(current[2])||!Chain076(current[2])||!projectile||projectile.owner!=target.gameObject||projectile.isPrediction)return;
                var identity=projectile.GetComponent<UnityEngine.Networking.NetworkIdentity>();
                if(identity)if(identity.netId.Value!=0)projectiles076.Add(identity.netId.Value);
            }));
        }
    }
}
