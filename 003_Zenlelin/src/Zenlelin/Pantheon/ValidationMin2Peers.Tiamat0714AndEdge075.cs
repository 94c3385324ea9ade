/*
 * Runs networked validation phases for the Pantheon characters from a MonoBehaviour that acts on a
 * target body. The 0711 phases cast a registered native skill, build up and trigger execution
 * marks on a victim, collect evidence of poses and visible renderers, and then judge the phase.
 * The 0714 pair runs on the host and on the client to show that a Tiamat body owned by a remote
 * client follows the host's settings rather than its own. The 075 edge helpers set up a Merc dummy
 * that stays idle and record server damage dealt to it. Host and client coordinate through peer
 * record files under folder: one side writes a record and the other polls for it until a deadline.
 * Tick0711 and Observe0711 set the 0711 evidence fields with |= on each frame, so within these
 * methods those flags only move to true, and Check0711 reads them.
 */
using BepInEx;
using EntityStates;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using Zenlelin.Meltatix;

namespace Zenlelin.Pantheon {
    internal sealed partial class ValidationMin2Peers : MonoBehaviour {
        /// <summary>
        /// Only the first cast attempt matters: once animationCastIssued is set, later calls return
        /// at once.
        /// </summary>
        void Prepare0711Skill() {
            if(animationCastIssued||!target)return;
            // The phase suffix is the skill name. For example, "anim-0711-FurnaceRage" gives
            // "FurnaceRage", which is compared with the Name of each variant's activation state
            // type.
            string skillName=current[2].Substring("anim-0711-".Length);
            // Searches primary, secondary, utility and special in that order, and takes the first
            // slot whose family has a variant with that state name.
            var slot=new[]{target.skillLocator.primary,target.skillLocator.secondary,target.skillLocator.utility,target.skillLocator.special}.FirstOrDefault(s=>s&&s.skillFamily.variants.Any(v=>v.skillDef&&v.skillDef.activationState.stateType.Name==skillName));
            var definition=slot ? slot.skillFamily.variants.Select(v=>v.skillDef).FirstOrDefault(d=>d&&d.activationState.stateType.Name==skillName) : null;
            // Setting the latch here means a missing skill is reported once and not on every
            // frame.
            if(!definition) { animationCastIssued=true; Check(false,"0711 missing registered native skill "+skillName); return; }
            // The skill is overridden at Contextual priority only when the slot does not already
            // hold it. The slot, its original skill and the override are kept in fields.
            if(slot.skillDef!=definition) { animationOverrideSlot=slot; animationOverrideOriginal=slot.skillDef; animationOverrideDefinition=definition; slot.SetSkillOverride(this,definition,GenericSkill.SkillOverridePriority.Contextual); }
            animationExecutedDefinition=definition;
            animationExpectedState=definition.activationState.stateType;
            // A peer without authority records the expected state but does not cast. It latches
            // anyway, so it does not try again.
            if(!Util.HasEffectiveAuthority(target.gameObject)) { animationCastIssued=true; return; }
            // Returns without latching, so the cast is tried again on a later call once 0.3 s have
            // passed since commandAt and the slot can execute.
            if(Time.realtimeSinceStartup-commandAt<.3f||!slot.CanExecute()) return;
            animationCastIssued=true;
            target.inputBank.aimDirection=Vector3.forward;
            // The slot is filled first so that a low stock cannot block the cast. stockBefore is
            // read after filling, so with maxStock 2 and stockToConsume 1 a correct cast leaves 1.
            slot.stock=slot.maxStock;
            int stockBefore=slot.stock;
            animationCastAccepted=slot.ExecuteIfReady();
            animationCastStockConsumed=animationCastAccepted&&slot.stock==stockBefore-definition.stockToConsume;
            Write("0711 native owner cast "+skillName+" accepted="+animationCastAccepted+" netId="+target.netId);
        }
        void Tick0711() {
            if(!Release0711PeersRequested||current==null||!Phase0711(current[2])||!target||acknowledged) return;
            var phase=current[2];
            float elapsed=Time.realtimeSinceStartup-commandAt;
            // Trace installation is requested on every tick of a non-anim phase. Anim phases
            // return on the next line without touching the victim.
            if(!phase.StartsWith("anim-",StringComparison.Ordinal)) Install0711Trace();
            if(phase.StartsWith("anim-",StringComparison.Ordinal)) return;
            // The victim is resolved once, from the net id in the peer record. The host looks it
            // up through NetworkServer and a client through ClientScene.
            if(!victim0711&&PeerRecordExists(Path.Combine(folder,"0711-victim.txt"))&&uint.TryParse(ReadPeerRecord(Path.Combine(folder,"0711-victim.txt")),out uint victimNetId)) { var o=host?NetworkServer.FindLocalObject(new NetworkInstanceId(victimNetId)):ClientScene.FindLocalObject(new NetworkInstanceId(victimNetId)); if(o) victim0711=o.GetComponent<CharacterBody>(); }
            if(!victim0711) return;
            var health=victim0711.healthComponent;
            // This probe runs on the client only. It passes when TryExecute refuses and the
            // victim's health and mark count stay the same, and the target has no RavenExecution
            // component. Until it passes, it runs again and is checked on every tick.
            if(!host&&!negative0711) { float h=health.health; int marks=victim0711.GetBuffCount(RavenExecution.Mark); bool r=RavenExecution.TryExecute(target,health,new DamageInfo{attacker=target.gameObject,inflictor=target.gameObject,damage=1,procCoefficient=1,dotIndex=DotController.DotIndex.None});negative0711=!r&&health.health==h&&victim0711.GetBuffCount(RavenExecution.Mark)==marks&&!target.GetComponent<RavenExecution>(); Check(negative0711,"0711 remote client cannot create authoritative marks/rolls/death"); }
            // Marks count only at exactly 10. initialHealth0711 is taken on the first tick that
            // has a resolved victim while it is still zero.
            mark0711|=victim0711.GetBuffCount(RavenExecution.Mark)==10; dead0711|=!health.alive; if(initialHealth0711==0)initialHealth0711=health.health;
            // The host starts hitting 1 s after the command, one hit every 0.16 s while the victim
            // lives. The marks phase is capped at 20 attempts and the execute phase at 160, which
            // is about 25.6 s.
            if(host&&elapsed>=1&&Time.realtimeSinceStartup>=next0711&&health.alive&&((phase=="0711-marks"&&attempts0711<20)||(phase=="0711-execute"&&attempts0711<160))) {
                next0711=Time.realtimeSinceStartup+.16f; attempts0711++;
                // The seventh argument is 0.000001 in the marks phase and 1 in the execute phase.
                // Only hits that Combat.Hit reports as true are counted.
                if(Combat.Hit(target,health,KitCatalog.Get(12),.01f,Element.Soul,victim0711.corePosition,phase=="0711-marks"?.000001f:1,true)) acceptedHits0711++;
            }
        }
        void Observe0711() {
            if(!Release0711PeersRequested||current==null||!Phase0711(current[2])||!target)return;
            var phase=current[2];
            var model=target.modelLocator?target.modelLocator.modelTransform:null;
            var rage=BuffCatalog.FindBuffIndex("ZenlelinAsteriusFurnaceRage");
            rage0711|=rage!=BuffIndex.None&&target.GetBuffCount(rage)>0;
            if(model) {
                // Pose evidence comes either from ModelMotion or, on the next lines, from any
                // behaviour that exposes both RetargetActive and ActiveRetargetClip through
                // reflection with flags.
                var motion=model.GetComponent<ModelMotion>(); pose0711|=motion&&motion.RetargetActive&&motion.ActiveSkill>=0;
                foreach(var behaviour in model.GetComponents<MonoBehaviour>()) if(behaviour) {
                    var type=behaviour.GetType(); var active=type.GetProperty("RetargetActive",flags); var clip=type.GetProperty("ActiveRetargetClip",flags);
                    // An active clip named "idle" or "run", or one with an empty name, does not
                    // count as a pose.
                    if(active!=null&&clip!=null&&(bool)active.GetValue(behaviour,null)) { var name=clip.GetValue(behaviour,null) as string; pose0711|=!string.IsNullOrEmpty(name)&&name!="idle"&&name!="run"; }
                }
            }
            if(phase=="0711-execute") {
                // The catalog lookup and the camera log run once per execute observation, guarded
                // by catalog0711.
                if(!catalog0711) {
                    catalog0711=true;
                    var prefab=Content.Load<GameObject>("RoR2/DLC1/CritGlassesVoid/CritGlassesVoidExecuteEffect.prefab"); var index=EffectCatalog.FindEffectIndexFromPrefab(prefab);
                    Check(prefab&&index>=0,"0711 execute native effect catalog prefab="+(prefab?prefab.name:"missing")+" index="+index+" role="+(host?"server":"client"));
                    Write("0711 execute native camera="+(animationRig&&animationRig.sceneCam?animationRig.sceneCam.transform.position.ToString("F3"):"none")+" actor="+target.corePosition.ToString("F3")+" victim="+(victim0711?victim0711.corePosition.ToString("F3"):"unresolved"));
                }
                foreach(var native in UnityEngine.Object.FindObjectsOfType<EffectComponent>().Where(e=>e&&e.name.Contains("CritGlasses"))) {
                    var renderers=native.GetComponentsInChildren<Renderer>();
                    // Logs at most 8 distinct CritGlasses effect instances, keyed by instance id.
                    // Because the count is tested first, no id is added once 8 are held. Each
                    // instance logs at most 12 renderers.
                    if(candidates0711.Count<8&&candidates0711.Add(native.GetInstanceID())) {
                        Write("0711 native effect candidate name="+native.name+" instance="+native.GetInstanceID()+" position="+native.transform.position.ToString("F3")+" active="+native.gameObject.activeInHierarchy+" rendererCount="+renderers.Length+" particles="+native.GetComponentsInChildren<ParticleSystem>().Length);
                        foreach(var renderer in renderers.Take(12)) Write("0711 effect renderer name="+renderer.name+" enabled="+renderer.enabled+" forcedOff="+renderer.forceRenderingOff+" boundsCenter="+renderer.bounds.center.ToString("F3")+" boundsSize="+renderer.bounds.size.ToString("F3")+" nativeCameraFrustum="+Visible0711(renderer));
                    }
                }
                // A native particle entry counts only if it belongs to the execute effect index,
                // lives in a valid scene, has an active particle system and renderer with live
                // particles, and passes Visible0711. The log line is written only the first time.
                foreach(var native in nativeParticles0711) if(native.EventIndex==(int)executeIndex0711&&native.Particles&&native.Renderer&&native.Particles.gameObject.scene.IsValid()&&native.Particles.gameObject.activeInHierarchy&&native.Renderer.gameObject.activeInHierarchy&&native.Particles.particleCount>0&&Visible0711(native.Renderer)) {
                    if(!effect0711)Write("0711 DELIVERED NATIVE PARTICLES VISIBLE index="+native.EventIndex+" renderer="+native.Renderer.name+" liveParticleCount="+native.Particles.particleCount+" bounds="+native.Renderer.bounds+" cameraFrame="+animationFrames+" nativeTime="+Time.time+" realtime="+Time.realtimeSinceStartup);
                    effect0711=true;
                }
                // One summary is written when the victim has died or can no longer be found.
                if(!deathDiagnostic0711&&(dead0711||!victim0711)) { deathDiagnostic0711=true; Write("0711 native death visual observation candidates="+candidates0711.Count+" frustumRendererSeen="+effect0711+" catalogChecked="+catalog0711+" server="+host); }
            } else if(phase.StartsWith("anim-0711-",StringComparison.Ordinal)) {
                // For raven-queen the evidence is any owned visual with renderers. Other actors
                // need an AsteriusFlameEffect within 20 units of the target that has a visible
                // renderer.
                if(current[3]=="raven-queen") {
                    var visual=target.GetComponent<PantheonCombatController>(); effect0711|=visual&&visual.OwnedVisuals.Any(v=>v&&v.RendererCount>0);
                } else effect0711|=UnityEngine.Object.FindObjectsOfType<Transform>().Any(t=>t&&t.name=="AsteriusFlameEffect"&&Vector3.Distance(t.position,target.corePosition)<20&&t.GetComponentsInChildren<Renderer>().Any(Visible0711));
            }
        }
        /// <summary>
        /// The host accepts any enabled renderer that is not forced off. A client also needs the
        /// renderer bounds to intersect the frustum of the scene camera, so it fails without a
        /// camera.
        /// </summary>
        bool Visible0711(Renderer renderer) { return renderer&&renderer.enabled&&!renderer.forceRenderingOff&&(host||(animationRig&&animationRig.sceneCam&&GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(animationRig.sceneCam),renderer.bounds))); }
        /// <summary>
        /// Returns true when no 0711 phase is active, so other phases are not blocked.
        /// </summary>
        bool Check0711() {
            if(!Release0711PeersRequested||current==null||!Phase0711(current[2]))return true;
            var phase=current[2]; bool pass;
            // Clients need only the tenth mark and a living victim. The host also needs at least
            // 10 accepted hits and health below the value first recorded.
            if(phase=="0711-marks") pass=mark0711&&victim0711&&victim0711.healthComponent.alive&&(!host||(acceptedHits0711>=10&&victim0711.healthComponent.health<initialHealth0711));
            else if(phase=="0711-expiry") pass=victim0711&&victim0711.GetBuffCount(RavenExecution.Mark)==0&&victim0711.healthComponent.alive;
            else if(phase=="0711-execute") {
                var execution=target.GetComponent<RavenExecution>();
                // The host requires exactly one execution beyond executionBase0711, exactly one
                // server death and the owner's credit. A client requires the victim to be dead or
                // gone and a visible effect.
                pass=host?acceptedHits0711>0&&execution&&execution.Executions==executionBase0711+1&&deathCount0711==1&&credit0711:(dead0711||!victim0711)&&effect0711;
            }
            else pass=pose0711&&effect0711;
            // FurnaceRage must have been seen during the phase and be gone by the time of the
            // check.
            if(phase=="anim-0711-FurnaceRage") { var rageBuff=BuffCatalog.FindBuffIndex("ZenlelinAsteriusFurnaceRage");pass&=rage0711&&rageBuff!=BuffIndex.None&&target.GetBuffCount(rageBuff)==0; }
            // For non-anim phases, clients also need the remote-client probe from Tick0711 to have
            // passed.
            if(!host && !phase.StartsWith("anim-",StringComparison.Ordinal)) pass&=negative0711;
            Write("0711 independent native observation phase="+phase+" server="+host+" owner="+Util.HasEffectiveAuthority(target.gameObject)+" pose="+pose0711+" renderers="+effect0711+" marks="+mark0711+" death="+dead0711+" attempts="+attempts0711+" acceptedHits="+acceptedHits0711+" initialHealth="+initialHealth0711+" finalHealth="+(victim0711?victim0711.healthComponent.health.ToString():"destroyed")+" executionBase="+executionBase0711+" serverDeaths="+deathCount0711+" ownerCredit="+credit0711+" pass="+pass);
            // The trace is torn down only after the execute phase, which ends the 0711 sequence.
            if(phase=="0711-execute") Dispose0711Trace();
            return pass;
        }
        /// <summary>
        /// Spawns an invincible Tiamat at height 1002 with team level 5 and gives its authority to
        /// the remote client. It then sends the host's settings to that client and judges both the
        /// client's report and the server's Armageddon result.
        /// </summary>
        IEnumerator Tiamat0714SettingsHost() {
            var teams=TeamManager.instance; uint oldLevel=teams.GetTeamLevel(TeamIndex.Player);
            var master=Spawn(Content.Bodies[HeroId.Tiamat],new Vector3(0,1002,0)); var body=master?master.GetBody():null;
            try {
                Check(body&&body.GetComponent<NetworkIdentity>().AssignClientAuthority(AuthenticatedRemote()),"0714 Tiamat settings fixture grants native client ownership");
                // yield break inside try still runs the finally block, so the master is destroyed
                // and the old team level is restored.
                if(!body)yield break; body.AddBuff(RoR2Content.Buffs.HiddenInvincibility); teams.SetTeamLevel(TeamIndex.Player,5); yield return new WaitForSeconds(.5f);
                bool enabled=TiamatHostSettings.ArmageddonEnabled; float armor=TiamatHostSettings.ArmorPerLevel;
                Check(Tiamat0714Evidence.ArmorMatches(body,armor),"0714 dedicated server recalculates Tiamat level="+body.level+" armor="+body.armor+" growth="+armor);
                var controller=body.GetComponent<PantheonCombatController>(); int casts=controller.Casts;
                var request=Path.Combine(folder,"tiamat-settings-request.txt"); var response=Path.Combine(folder,"tiamat-settings-result.txt");
                // The record is "netId|enabled|armor", with armor written in the invariant culture
                // so the client parses it the same way.
                WritePeerRecord(request,body.netId.Value+"|"+enabled+"|"+armor.ToString(CultureInfo.InvariantCulture));
                // Waits up to 20 s of real time for the client's response. If none arrives, the
                // result becomes "missing" and the check fails.
                float until=Time.realtimeSinceStartup+20; while(!PeerRecordExists(response)&&Time.realtimeSinceStartup<until) yield return null;
                var result=PeerRecordExists(response)?ReadPeerRecord(response):"missing";
                Check(result.StartsWith("PASS|",StringComparison.Ordinal),"0714 owner peer accepts host setting mismatch evidence "+result);
                yield return new WaitForSeconds(.65f);
                var storm=body.GetComponent<TiamatStorm>();
                // When enabled, a TiamatStorm must exist and exactly one cast must have been
                // added. Otherwise there must be no storm and no new cast.
                Check(enabled?storm&&controller.Casts==casts+1:!storm&&controller.Casts==casts,"0714 server authoritative Armageddon result hostEnabled="+enabled+" storm="+(bool)storm+" casts="+(controller.Casts-casts));
            } finally { if(master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); } teams.SetTeamLevel(TeamIndex.Player,oldLevel); }
        }
        IEnumerator Tiamat0714SettingsClient() {
            var request=Path.Combine(folder,"tiamat-settings-request.txt"); var response=Path.Combine(folder,"tiamat-settings-result.txt");
            // On timeout the client still writes a FAIL record, so the host's poll finds a result.
            float until=Time.realtimeSinceStartup+20; while(!PeerRecordExists(request)&&Time.realtimeSinceStartup<until) yield return null;
            if(!PeerRecordExists(request)) { Check(false,"0714 Tiamat settings fixture request timeout"); WritePeerRecord(response,"FAIL|request-timeout"); yield break; }
            var fields=ReadPeerRecord(request).Split('|');
            var id=new NetworkInstanceId(uint.Parse(fields[0],CultureInfo.InvariantCulture)); bool hostEnabled=bool.Parse(fields[1]);float hostArmor=float.Parse(fields[2],CultureInfo.InvariantCulture);
            CharacterBody body=null;until=Time.realtimeSinceStartup+8;
            // Waits up to 8 s until the body exists, this peer has authority over it and its level
            // is 5, which shows the host's level change has arrived.
            while(Time.realtimeSinceStartup<until) { var o=ClientScene.FindLocalObject(id);body=o?o.GetComponent<CharacterBody>():null; if(body&&Util.HasEffectiveAuthority(body.gameObject)&&body.level==5) break; yield return null; }
            if(!body||!Util.HasEffectiveAuthority(body.gameObject)) { Check(false,"0714 Tiamat native owner body never resolved");WritePeerRecord(response,"FAIL|owner-timeout"); yield break; }
            // Both the enabled flag and the armor growth must differ from the local settings
            // (armor by more than 0.01). Only then does the result show which side's values were
            // applied.
            bool disagrees=hostEnabled!=TiamatHostSettings.ArmageddonEnabled&&Mathf.Abs(hostArmor-TiamatHostSettings.ArmorPerLevel)>.01f;
            bool armorMatches=Tiamat0714Evidence.ArmorMatches(body,hostArmor);var skill=body.skillLocator.special;
            var machine=EntityStateMachine.FindByCustomName(body.gameObject,"Weapon");var before=machine.state;skill.ResetStock();int stock=skill.stock;
            // The fixture counts only if the special slot holds Content.Skills[33], has stock
            // after the reset, and the Weapon machine is Idle.
            bool fixtureReady=skill.skillDef==Content.Skills[33]&&stock>0&&before is Idle;
            bool readiness=skill.IsReady();bool cast=skill.ExecuteIfReady();int after=skill.stock;yield return new WaitForSeconds(.1f);
            bool stateMatches=hostEnabled?machine.state is TiamatArmageddonCast:machine.state==before;
            // Readiness and cast must both equal the host flag, and stock drops by 1 only when it
            // is enabled. For example, with the host disabled and stock 1: ready is false, cast is
            // false, stock stays 1 and the state is unchanged.
            bool pass=fixtureReady&disagrees&armorMatches&&readiness==hostEnabled&cast==hostEnabled&after==stock-(hostEnabled?1:0)&&stateMatches;
            var observed="hostEnabled="+hostEnabled+" localEnabled="+TiamatHostSettings.ArmageddonEnabled+" hostGrowth="+hostArmor+" localGrowth="+TiamatHostSettings.ArmorPerLevel+" level="+body.level+" armor="+body.armor+" fixtureReady="+fixtureReady+" ready="+readiness+" cast="+cast+" stock="+stock+"->"+after+" stateMatch="+stateMatches;
            // The result starts with PASS| or FAIL| followed by the observations. The host checks
            // that prefix.
            Check(pass,"0714 Tiamat mismatched config owner "+observed);WritePeerRecord(response,(pass?"PASS|":"FAIL|")+observed);
        }

        /// <summary>
        /// True only when Release075 peers were requested and the edge switch appears among the
        /// command-line arguments.
        /// </summary>
        static bool Release075EdgesRequested=>Release075PeersRequested&&Array.IndexOf(Environment.GetCommandLineArgs(),"--pantheon-net-release075-edges")>=0;
        static bool IsRelease075EdgePhase(string phase)=>Release075EdgesRequested&&phase.StartsWith("anim-075-edge-",StringComparison.Ordinal);
        IEnumerator Release075EdgeHostPrepare(CharacterBody actor,string phase) {
            // Cleanup comes first, so an earlier dummy and damage subscription are removed even
            // when this phase is not an edge phase.
            CleanupRelease075EdgeFixtures();
            if(!IsRelease075EdgePhase(phase))yield break;
            // The current rally count becomes the baseline for later comparison, or 0 without a
            // ShieldController.
            var shield=actor.GetComponent<ShieldController>();edge075RalliesBefore=shield?shield.RalliesCompleted:0;
            var rally=BuffCatalog.FindBuffIndex("ZenlelinMeltatixLegionRally");var roster=actor.GetComponent<LegionRoster>();
            // Clears the rally buff from every living servant so that each edge phase starts
            // without it.
            if(roster&&rally!=BuffIndex.None)foreach(var servant in roster.Living)servant.ClearTimedBuffs(BuffCatalog.GetBuffDef(rally));
            edge075Hits.Clear();
            // Only the three combo phases get a dummy. It is spawned 1.5 units in front of
            // Edge075Origin and set to the monster team on both the master and the team component.
            if(phase=="anim-075-edge-combo20"||phase=="anim-075-edge-combo-interrupt"||phase=="anim-075-edge-combo-after-first") {
                edge075EnemyMaster=Spawn(BodyCatalog.FindBodyPrefab("MercBody"),Edge075Origin+Vector3.forward*1.5f);
                var enemy=edge075EnemyMaster.GetBody();edge075EnemyMaster.teamIndex=TeamIndex.Monster;
                enemy.teamComponent.teamIndex=TeamIndex.Monster;
                // Every state machine is forced to Idle and the motor is disabled, so the dummy
                // neither acts nor moves away.
                foreach(var machine in enemy.GetComponents<EntityStateMachine>()){machine.mainStateType=new SerializableEntityStateType(typeof(Idle));machine.SetNextState(new Idle());}
                if(enemy.characterMotor)enemy.characterMotor.enabled=false;
                // 1,000,000 base health and no regeneration keep the dummy alive, with every hit
                // lowering its health.
                enemy.baseMaxHealth=1000000;enemy.baseRegen=enemy.levelRegen=0;enemy.RecalculateStats();
                enemy.healthComponent.Networkhealth=enemy.maxHealth;
                // Deals 1 damage every 0.1 s of real time for up to 8 s, until a hit lowers the
                // dummy's health.
                float readinessDeadline=Time.realtimeSinceStartup+8;bool ready=false;
                while(!ready&&Time.realtimeSinceStartup<readinessDeadline) {
                    var before=enemy.healthComponent.health;
                    enemy.healthComponent.TakeDamage(new DamageInfo{attacker=actor.gameObject,inflictor=actor.gameObject,damage=1,procCoefficient=0,position=enemy.corePosition,damageType=(DamageTypeCombo)DamageType.Generic});
                    ready=enemy.healthComponent.health<before;
                    if(!ready)yield return new WaitForSecondsRealtime(.1f);
                }
                Check(ready,"RELEASE075 peer edge native dummy accepts real readiness damage");
                edge075DamageObserver=(DamageReport report)=> {
                    // Records only damage above zero that the actor deals to this dummy. A hit
                    // counts as a projectile when its inflictor has a ProjectileController.
                    if(report.attackerBody!=actor||report.victimBody!=enemy||report.damageDealt<=0)return;
                    var info=report.damageInfo;
                    edge075Hits.Add(new Edge075Hit{Damage=info.damage,Proc=info.procCoefficient,Projectile=info.inflictor&&info.inflictor.GetComponent<RoR2.Projectile.ProjectileController>(),Attacker=actor.netId.Value,Victim=enemy.netId.Value});
                    Write("RELEASE075 native server hit proc="+info.procCoefficient+" damage="+info.damage+" projectile="+(bool)(info.inflictor&&info.inflictor.GetComponent<RoR2.Projectile.ProjectileController>())+" attacker="+actor.netId+" victim="+enemy.netId+" realtime="+Time.realtimeSinceStartup);
                };GlobalEventManager.onServerDamageDealt+=edge075DamageObserver;
            }
            // Waits 0.3 s of real time before returning.
            yield return new WaitForSecondsRealtime(.3f);
        }
        /// <summary>
        /// Does nothing when both fields are already null, so repeated calls are harmless.
        /// </summary>
        void CleanupRelease075EdgeFixtures() {
            if(edge075DamageObserver!=null){GlobalEventManager.onServerDamageDealt-=edge075DamageObserver;edge075DamageObserver=null;}
            if(edge075EnemyMaster){edge075EnemyMaster.DestroyBody();NetworkServer.Destroy(edge075EnemyMaster.gameObject);edge075EnemyMaster=null;}
        }
    }
}
