/*
 * Turns a character master into an idle fixture. It is allowed only on an active server started
 * with both validation arguments. On enable it subscribes to the global body-start event. When its
 * own master's body starts, it disables AI and skill drivers, forces every state machine to Idle
 * and raises NativeBodyStarted.
 */
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
namespace Zenlelin.Pantheon.Oathfall { internal sealed class OathfallFixtureInputOwner : MonoBehaviour {
 CharacterMaster master;
 internal bool NativeBodyStarted{get;private set;}
 void OnEnable(){var args=Environment.GetCommandLineArgs();
  // Any other launch throws at once, so the fixture cannot silently take over a master in a normal
  // session.
  if(!NetworkServer.active||!args.Contains("--pantheon-validate")||!args.Contains("--oathfall-host"))throw new InvalidOperationException("Walking fixture input owner requires isolated host validation");
  master=GetComponent<CharacterMaster>();if(!master)throw new InvalidOperationException("Walking fixture has no master");
  CharacterBody.onBodyStartGlobal+=AfterNativeBodyStart;}
 void AfterNativeBodyStart(CharacterBody body){if(!master||!body||body.master!=master)return;
  foreach(var ai in master.GetComponents<BaseAI>())ai.enabled=false;
  foreach(var driver in master.GetComponents<AISkillDriver>())driver.enabled=false;
  // Both the initial and main state types are set, so a machine that finishes its current state
  // falls back to Idle as well.
  foreach(var machine in master.GetComponents<EntityStateMachine>()){machine.initialStateType=machine.mainStateType=new SerializableEntityStateType(typeof(EntityStates.Idle));machine.SetNextState(new EntityStates.Idle());}
  NativeBodyStarted=true;}
 void OnDisable(){CharacterBody.onBodyStartGlobal-=AfterNativeBodyStart;}
}}
