/*
 * Runs part of an in-game peer validation. Before any networking starts, it preloads the
 * lobby-background assets for the selected game mode and for game mode index 0. On the server, it
 * turns a real teleporter boss fight into a controlled fixture. The encounter path logs and
 * snapshots every CombatDirector, disables them all once the boss has spawned, and
 * network-destroys Monster bodies outside the boss squad along with their projectiles. It then
 * teleports the boss to a flat, unobstructed spot near the teleporter. The director helpers share
 * encounterDirectors and encounterDirectorListeners, so each director's first enabled state and
 * its spawn listener are captured only once. encounterTp must be set before director roles or
 * squad membership can be resolved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Zenlelin.PrismantleBoss {
    [DefaultExecutionOrder(12000)]
    internal sealed partial class BossPeerValidation : MonoBehaviour {
        SetupAiLease activeSetupAiLease;
        AttackPlayerHealthFixture activeAttackHealthFixture;
        /// <summary>
        /// Instance members of either visibility, used here to read
        /// TeleporterInteraction.bonusDirector and CombatDirector.monsterCredit by reflection.
        /// </summary>
        const System.Reflection.BindingFlags Flags=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic;
        string folder;
        string log;
        string commandPath;
        string ackPath;
        bool host;
        bool finished;
        bool anchor;
        bool extended;
        bool encounter;
        int failures;
        int sequence;
        float began;
        MonoMod.RuntimeDetour.Hook audio;
        MonoMod.RuntimeDetour.Hook blur;
        RoR2.CharacterMaster ownedMaster;
        GameObject floor;
        RoR2.CharacterBody observedBoss;
        StreamWriter observations;
        Transform observedLeg;
        Transform observedShell;
        const string CoordinationTrailer="\n#PRISMANTLE-COMPLETE:";
        int coordinationReadRetries;
        int coordinationWriteRetries;
        /// <summary>
        /// Teleporter that defines the encounter. While it is null, every director is labelled
        /// "other" and every other Monster body counts as ambient.
        /// </summary>
        RoR2.TeleporterInteraction encounterTp;
        RoR2.CharacterBody encounterPlayer;
        bool encounterAddedBuff;
        float encounterOriginalDuration;
        bool encounterDurationChanged;
        bool encounterBegin;
        bool encounterDefeated;
        MonoMod.RuntimeDetour.Hook encounterRewardHook;
        int encounterRewardCalls;
        int encounterRewardDrops;
        StreamWriter encounterBoneTrace;
        int encounterBoneSamples;
        float encounterNextBoneSample;
        BossRemoteVisualCapture encounterVisual;
        BossDeathWitness deathWitness;
        RoR2.CharacterMaster ownedVictim;
        RoR2.CharacterBody observedVictim;
        bool lateJoinCovered;
        System.Collections.IEnumerator PreparePeerLobbyBackground(){
            // Content must be fully loaded with no scene load in flight, and neither server nor
            // client may be active yet; otherwise the coroutine throws before touching any asset.
            bool ready = RoR2.RoR2Application.loadFinished && !RoR2.RoR2Application.isLoading && !UnityEngine.Networking.NetworkManager.IsSceneLoadingAsynchronously;
            Check(ready && !UnityEngine.Networking.NetworkServer.active && !UnityEngine.Networking.NetworkClient.active,"STARTUP native loadFinished/notLoading/sceneIdle before networking and native lobby-reference preload");
            if(!ready||UnityEngine.Networking.NetworkServer.active||UnityEngine.Networking.NetworkClient.active) throw new InvalidOperationException("Native lobby preload must precede networking after actual startup readiness");
            // The current game-mode name is read from the static instance field of the nested
            // GameModeConVar type. A missing type, field or value ends in MissingMemberException.
            var game=typeof(RoR2.PreGameController).GetNestedType("GameModeConVar",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
            var field=game==null?null:game.GetField("instance",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
            var convar=field==null?null:field.GetValue(null) as RoR2.ConVar.BaseConVar;
            if(convar==null) throw new MissingMemberException("Native PreGameController.GameModeConVar.instance contract unavailable");
            string mode=convar.GetString();
            var selected=RoR2.GameModeCatalog.FindGameModePrefabComponent(mode);
            // The prefab at game-mode index 0 is loaded as well as the selected one.
            var remoteInitial=RoR2.GameModeCatalog.GetGameModePrefabComponent((RoR2.GameModeIndex)0);
            Check(selected&&remoteInitial,"STARTUP actual selected gamemode="+mode+" selectedPrefab="+(selected?selected.name:"null")+" nativeRemoteInitialIndex0="+(remoteInitial?remoteInitial.name:"null"));
            if(!selected||!remoteInitial) throw new InvalidOperationException("Native game-mode prefab catalog is not ready");
            bool complete=false;
            try{
                // Two references are loaded when the selected mode differs from the index-0 mode,
                // and only one when they are the same prefab.
                var references=selected==remoteInitial?new[]{selected}:new[]{selected,remoteInitial};
                foreach(var prefab in references){
                    var reference=new RoR2.ContentManagement.AssetOrDirectReference<GameObject>{unloadType=RoR2.ContentManagement.AsyncReferenceHandleUnloadType.AtAssetUnload,loadOnAssigned=true};
                    // The reference joins the list before its address is assigned, so a later
                    // throw still lets the finally block reset it.
                    peerStartupLobbyReferences.Add(reference);
                    reference.address=prefab.lobbyBackgroundPrefabRef;
                    reference.directRef=prefab.lobbyBackgroundPrefab;
                    reference.LoadAsync();
                    // Waits up to 60 real-time seconds per reference, so a paused or slowed
                    // timeScale cannot stretch or shorten the budget.
                    float until=Time.realtimeSinceStartup+60f;
                    while(!reference.IsDone&&Time.realtimeSinceStartup<until) yield return null;
                    // Result is read only once IsDone is true; a timeout yields null and the throw
                    // below.
                    var loaded=reference.IsDone?reference.Result:null;
                    Check(loaded!=null,"STARTUP actual native lobby background resolved mode="+prefab.name+" guid="+(prefab.lobbyBackgroundPrefabRef!=null?prefab.lobbyBackgroundPrefabRef.AssetGUID:"none")+" directRef="+(prefab.lobbyBackgroundPrefab!=null).ToString()+" completed="+reference.IsDone.ToString()+" prefab="+(loaded?loaded.name:"null")+" API=AssetOrDirectReference.LoadAsync/IsDone/Result noInstantiate/noPrefabMutation");
                    if(loaded==null) throw new InvalidOperationException("Native lobby-background reference did not resolve within60s for "+prefab.name);
                }
                complete=true;
            } finally { if(!complete) ReleasePeerStartupReferences(); }
        }
        /// <summary>
        /// Resets each held reference without further argument handling and empties the list. On an
        /// empty list it does nothing.
        /// </summary>
        void ReleasePeerStartupReferences(){
            foreach(var reference in peerStartupLobbyReferences) reference.Reset(false);
            peerStartupLobbyReferences.Clear();
        }
        string EncounterDirectorDetail(RoR2.CombatDirector director){
            if(director==null) return "missing director";
            // bonusDirector is read by reflection. If the field is absent or no teleporter is set,
            // actualBonus stays null and only the boss-director role can match.
            var bonus=typeof(RoR2.TeleporterInteraction).GetField("bonusDirector",Flags);
            RoR2.CombatDirector actualBonus=(encounterTp!=null&&bonus!=null)?(bonus.GetValue(encounterTp) as RoR2.CombatDirector):null;
            string role=encounterTp!=null&&director==encounterTp.bossDirector?"actualTPBoss":director==actualBonus?"actualTPBonus":"other";
            // The credit value is reported as "unavailable" when the monsterCredit field cannot be
            // found.
            var credit=typeof(RoR2.CombatDirector).GetField("monsterCredit",Flags);
            // savedEnabled shows the snapshot taken when the director was first seen, not its
            // current state.
            return "name="+director.name+" instanceId="+director.GetInstanceID()+" parent="+(director.transform.parent?director.transform.parent.name:"none")+" role="+role+" enabled="+director.enabled+" active="+director.gameObject.activeInHierarchy+" nativeCredits="+(credit==null?"unavailable":credit.GetValue(director).ToString())+" savedEnabled="+(encounterDirectors.ContainsKey(director)?encounterDirectors[director].ToString():"unsnapshotted");
        }
        void TraceEncounterDirectors(string phase){
            foreach(var director in FindObjectsOfType<RoR2.CombatDirector>()){
                // Only a director's first appearance is recorded. Later phases never overwrite it,
                // so the value predates the disabling done below.
                if(!encounterDirectors.ContainsKey(director)){
                    encounterDirectors.Add(director,director.enabled);
                    Write("REALTP first director state snapshot phase="+phase+" "+EncounterDirectorDetail(director));
                }
                // Adds one listener per director, and only when onSpawnedServer exists. captured
                // pins the director for the closure.
                if(!encounterDirectorListeners.ContainsKey(director)&&director.onSpawnedServer!=null){
                    var captured=director;
                    UnityEngine.Events.UnityAction<GameObject> listener=spawned=>{
                        var master=spawned?spawned.GetComponent<RoR2.CharacterMaster>():null;
                        // At spawn time the master may not have a body yet; the log then shows
                        // "pending".
                        var body=master?master.GetBody():(spawned?spawned.GetComponent<RoR2.CharacterBody>():null);
                        Write("REALTP native director spawn event "+EncounterDirectorDetail(captured)+" spawned="+(spawned?spawned.name:"none")+" masterNetId="+Net(master)+" body="+(body?body.name:"pending")+" bodyNetId="+Net(body));
                    };
                    director.onSpawnedServer.AddListener(listener);
                    encounterDirectorListeners.Add(director,listener);
                }
                Write("REALTP director state phase="+phase+" "+EncounterDirectorDetail(director));
            }
        }
        void DisableEncounterDirectorsAfterSpawn(){
            TraceEncounterDirectors("post-native-boss-spawn-before-isolation-disable");
            foreach(var director in FindObjectsOfType<RoR2.CombatDirector>()){
                // Directors first seen here still get their enabled state stored before being
                // switched off, so the snapshot never records the forced false.
                if(!encounterDirectors.ContainsKey(director)) encounterDirectors.Add(director,director.enabled);
                Write("REALTP TEST-ONLY post-spawn stop before "+EncounterDirectorDetail(director));
                director.enabled=false;
                Write("REALTP TEST-ONLY post-spawn stop after "+EncounterDirectorDetail(director));
            }
            TraceEncounterDirectors("post-native-boss-spawn-all-directors-disabled");
        }
        RoR2.CharacterBody[] EncounterAmbientMonsters(RoR2.CharacterBody boss){
            var squad=encounterTp!=null&&encounterTp.bossGroup!=null?encounterTp.bossGroup.combatSquad:null;
            // Selects Monster-team bodies other than the boss that are not masters in the
            // teleporter boss squad. Bodies with no master, or every body when no squad exists,
            // count as ambient.
            return RoR2.CharacterBody.readOnlyInstancesList.Where(b=>b!=null&&b!=boss&&b.teamComponent!=null&&b.teamComponent.teamIndex==RoR2.TeamIndex.Monster&&(b.master==null||squad==null||!squad.readOnlyMembersList.Contains(b.master))).ToArray();
        }
        System.Collections.IEnumerator IsolateEncounterBossForMechanics(RoR2.CharacterBody boss){
            // Must run on the server with the boss already a member of the teleporter's combat
            // squad.
            EncounterRequire(UnityEngine.Networking.NetworkServer.active&&boss!=null&&boss.master!=null&&encounterTp!=null&&encounterTp.bossGroup!=null&&encounterTp.bossGroup.combatSquad.readOnlyMembersList.Contains(boss.master),"private population isolation requires actual native TP boss/squad");
            DisableEncounterDirectorsAfterSpawn();
            // After the directors stop, a quarter real-time second passes before ambient bodies
            // are gathered.
            yield return new WaitForSecondsRealtime(.25f);
            var ambient=EncounterAmbientMonsters(boss);
            // The ambient game objects form a set so projectile owners can be matched in constant
            // time.
            var removed=new HashSet<GameObject>(ambient.Where(b=>b).Select(b=>b.gameObject));
            var goneProjectiles=new List<string>();
            // Projectiles are destroyed first, while their owners still exist to match against the
            // removed set.
            foreach(var projectile in FindObjectsOfType<RoR2.Projectile.ProjectileController>()){
                if(!projectile||!projectile.owner||!removed.Contains(projectile.owner)) continue;
                string evidence="projectile="+projectile.name+" projectileNetId="+Net(projectile)+" owner="+projectile.owner.name+" ownerNetId="+Net(projectile.owner.GetComponent<RoR2.CharacterBody>());
                goneProjectiles.Add(evidence);
                Write("REALTP TEST-ONLY pending ambient projectile native network despawn; "+evidence);
                UnityEngine.Networking.NetworkServer.Destroy(projectile.gameObject);
            }
            var goneBodies=new List<string>();
            foreach(var body in ambient){
                if(!body) continue;
                var master=body.master;
                string evidence="body="+body.name+" bodyNetId="+Net(body)+" master="+(master?master.name:"none")+" masterNetId="+Net(master)+" foot="+body.footPosition;
                goneBodies.Add(evidence);
                Write("REALTP TEST-ONLY existing ambient Monster despawn for isolated boss mechanics; "+evidence+"; no HealthComponent.Suicide/death/rewards, actual TP squad preserved");
                // The body is destroyed through its master, then the master itself. The master is
                // re-checked because it may already be gone after DestroyBody.
                if(master){ master.DestroyBody(); if(master) UnityEngine.Networking.NetworkServer.Destroy(master.gameObject); }
                else UnityEngine.Networking.NetworkServer.Destroy(body.gameObject);
            }
            Record("ambient-isolation.txt","Controlled native boss-mechanics fixture, NOT normal population/balance proof. Removed body count="+goneBodies.Count+" ambient-owned projectile count="+goneProjectiles.Count+Environment.NewLine+string.Join(Environment.NewLine,goneProjectiles.Concat(goneBodies).ToArray()));
            // One frame passes because Unity destruction completes at the end of the frame.
            // SyncTransforms then refreshes physics before the postconditions re-query the scene.
            yield return null;
            Physics.SyncTransforms();
            // The boss must remain a squad member with at least one enabled BaseAI after the
            // purge.
            EncounterRequire(boss!=null&&boss.master!=null&&encounterTp.bossGroup.combatSquad.readOnlyMembersList.Contains(boss.master)&&boss.master.GetComponents<RoR2.CharacterAI.BaseAI>().Any(ai=>ai!=null&&ai.enabled),"native boss and actual TP squad/AI survive ambient isolation");
            EncounterRequire(EncounterAmbientMonsters(boss).Length==0,"all initial non-squad ambient Monster bodies removed through native network destruction");
            TraceEncounterDirectors("after-one-initial-population-isolation");
            // No director may still be enabled, including any that appeared during the wait.
            EncounterRequire(!FindObjectsOfType<RoR2.CombatDirector>().Any(d=>d&&d.enabled),"all native directors disabled only after actual TP boss spawn for private mechanics fixture");
        }
        System.Collections.IEnumerator RelocateRushBossToCourtyard(RoR2.CharacterBody boss,SetupAiLease setup){
            EncounterRequire(UnityEngine.Networking.NetworkServer.active&&boss!=null&&boss.characterMotor!=null&&encounterTp!=null,"controlled rush courtyard setup requires actual native server boss and TP");
            // The boss's network id is captured so each candidate attempt can confirm it was
            // moved, not replaced.
            uint identity=Net(boss);
            Vector3 center=encounterTp.transform.position;
            // Seven candidate offsets from the teleporter, tried in order and starting 12 units
            // forward.
            var offsets=new Vector3[]{Vector3.forward*12f,Vector3.forward*15f,Vector3.right*15f,Vector3.back*15f,Vector3.left*15f,Vector3.forward*25f,Vector3.right*25f};
            var capsule=boss.GetComponent<CapsuleCollider>();
            EncounterRequire(capsule!=null&&capsule.enabled,"actual boss movement capsule retained for courtyard preflight");
            int anchorIndex=0;
            while(anchorIndex<offsets.Length){
                Vector3 request=center+offsets[anchorIndex];
                // The ray starts 18 units above the request and reaches 40 down, so ground from 18
                // above to 22 below is found. A normal with y below 0.85 rejects slopes steeper
                // than about 32 degrees.
                if(!Physics.Raycast(request+Vector3.up*18f,Vector3.down,out var hit,40f,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||hit.normal.y<0.85f){
                    Write("REALTP rush courtyard candidate="+anchorIndex+" request="+request+" rejected=support-or-slope"); anchorIndex++; continue;
                }
                var bounds=capsule.bounds;
                // The test radius is the larger horizontal extent of the boss capsule's bounds.
                float radius=Mathf.Max(bounds.extents.x,bounds.extents.z);
                Vector3 support=hit.point+Vector3.up*.1f,footDelta=bounds.center-boss.footPosition;
                // Example: extents.y 2 and radius 1 give p0 at proposedCenter minus 0.92 and p1 at
                // plus 1. The 0.1 lift and the 0.08 margin keep the tested capsule off the ground
                // it stands on. Max keeps p1 from dropping below p0 on short capsules.
                Vector3 proposedCenter=support+footDelta,p0=proposedCenter+Vector3.up*(-bounds.extents.y+radius+.08f),p1=proposedCenter+Vector3.up*Mathf.Max(-bounds.extents.y+radius+.08f,bounds.extents.y-radius);
                if(Physics.CheckCapsule(p0,p1,radius,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){Write("REALTP rush courtyard candidate="+anchorIndex+" supportedFoot="+hit.point+" rejected=actual-movement-capsule-world-overlap radius="+radius); anchorIndex++;continue;}
                Write("REALTP CONTROLLED RUSH SETUP server-owned boss native TeleportHelper to real TP courtyard candidate="+anchorIndex+" from="+boss.footPosition+" supportedFoot="+hit.point+" bossNetId="+identity+" no fake floor/forced state/navigation change; fixed-geometry mechanics proof only");
                // Teleports to the raw hit point; the 0.1 lift was only for the overlap test.
                RoR2.TeleportHelper.TeleportBody(boss,hit.point);
                Physics.SyncTransforms();
                // Each candidate gets two real-time seconds to settle, and stability is measured
                // from the last significant horizontal move.
                float until=Time.realtimeSinceStartup+2.0f,stableSince=Time.realtimeSinceStartup;Vector3 prior=boss.transform.position;bool settled=false;
                while(boss!=null&&Time.realtimeSinceStartup<until){
                    setup.ReleaseAiInputs();
                    var weapon=boss.GetComponents<RoR2.EntityStateMachine>().FirstOrDefault(m=>m.customName=="Weapon");
                    // Only horizontal drift over 0.05 resets the stability timer; falling or
                    // landing does not.
                    if(Vector3.ProjectOnPlane(boss.transform.position-prior,Vector3.up).magnitude>.05f){prior=boss.transform.position;stableSince=Time.realtimeSinceStartup;}
                    // Settled means grounded, the Weapon state machine is in Idle, and there has
                    // been no horizontal drift for 0.4 seconds.
                    if(boss.characterMotor.isGrounded&&weapon!=null&&weapon.state is EntityStates.Idle&&Time.realtimeSinceStartup-stableSince>=.4f){settled=true;break;}
                    yield return null;
                }
                // A destroyed boss ends the search and falls through to the failing requirement at
                // the end.
                if(boss==null) break;
                var angles=new List<int>();
                // 24 headings at 15-degree steps are tested with ClearPath, and only for a settled
                // boss.
                if(settled) for(int angle=0;angle<360;angle+=15) if(PrismantleNavigationGate.ClearPath(boss,Quaternion.AngleAxis(angle,Vector3.up)*Vector3.forward))angles.Add(angle);
                Write("REALTP rush courtyard candidate="+anchorIndex+" grounded="+boss.characterMotor.isGrounded+" idleStable="+settled+" actualFoot="+boss.footPosition+" nativeClearPathAngles="+string.Join(",",angles.Select(a=>a.ToString()).ToArray())+" bossNetId="+Net(boss)+" originalNetId="+identity);
                EncounterRequire(Net(boss)==identity,"native boss network identity preserved during controlled setup relocation");
                // The first candidate that settles with at least one clear heading ends the
                // coroutine successfully.
                if(settled&&angles.Count>0){Write("REALTP courtyard rush lane qualified; next owner placement resolves actual replicated boss, no boss coordinates used as measurement transport");yield break;}
                anchorIndex++;
            }
            // Reached when all seven candidates are rejected or unsettled, or when the boss
            // disappears.
            EncounterRequire(false,"bounded7 native TP courtyard rush setup anchors exhausted without grounded Idle and production ClearPath lane; terrain/path protection unchanged");
        }
    }
}
