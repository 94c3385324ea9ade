/*
 * Runs a timed damage aura around the character. On the server, Begin fixes its mode, duration and
 * pulse rate, and FixedUpdate fires area hits on schedule and ends it. Serialization copies the
 * state to clients, where LateUpdate only draws the ring and the native furnace visual. The moving
 * mode follows the feet and reports each health component passed to DirectKill to AsteriusProgress
 * under the current Activation; the stationary mode stays where it began and reports nothing.
 */
using System.Collections.Generic;
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Asterius {
public sealed class AuraController:NetworkBehaviour{
 CharacterBody body;float until;public bool Active{get;private set;}
 float nextPulse;
 public bool Stationary{get;private set;}
 public float Radius=>Stationary?12:10;readonly HashSet<HealthComponent> kills=new HashSet<HealthComponent>();
 LegacyNativeVisual native;GameObject visual;LineRenderer ring;ParticleSystem embers;
 static Material lineMaterial;static Mesh emberMesh;
 public Vector3 Center{get;private set;}
 public uint Activation{get;private set;}
 public int Pulses{get;private set;}public int TotalHits{get;private set;}
 void Awake(){body=GetComponent<CharacterBody>();}
 /// <summary>
 /// Moving auras last 6 seconds with a pulse every .25 seconds, 24 pulses in all; stationary ones
 /// last 8 seconds with a pulse every .5, 16 pulses in all. Activation increments each time so kill
 /// reports match their activation.
 /// </summary>
 public void Begin(bool stationary){if(!NetworkServer.active)return;Active=true;Stationary=stationary;Center=body.footPosition+Vector3.up*.15f;Activation++;Pulses=TotalHits=0;kills.Clear();float interval=stationary?.5f:.25f;until=Time.fixedTime+(stationary?8:6);nextPulse=Time.fixedTime+interval;var progress=GetComponent<AsteriusProgress>();if(progress&&!stationary)progress.BeginFurnace(Activation);SetDirtyBit(1u);}
 public void Clear(){Active=false;if(NetworkServer.active)SetDirtyBit(1u);if(visual)visual.SetActive(false);}
 /// <summary>
 /// This runs on every peer, so a dead body clears its aura locally as well.
 /// </summary>
 void FixedUpdate(){if(!body||!body.healthComponent||!body.healthComponent.alive){Clear();return;}if(!Active)return;if(!Stationary)Center=body.footPosition+Vector3.up*.15f;
  if(!NetworkServer.active)return;
  // The loop fires every pulse that has come due, catching up when a fixed step spans several
  // intervals, and it never passes the end time. The .0001 margins stop float drift from dropping
  // a pulse that lands exactly on a boundary.
  while(nextPulse<=until+.0001f&&Time.fixedTime+.0001f>=nextPulse){nextPulse+=Stationary?.5f:.25f;Pulses++;var center=Center+Vector3.up*.8f;var hits=CombatUtility.Area(body,center,Radius,Stationary?.75f:.5f,.2f,null,-1f,0f,DirectKill);TotalHits+=hits.Count;}
  if(Time.fixedTime>=until)Clear();
 }
 void DirectKill(HealthComponent health){
  // The set lets each health component be reported at most once per activation; Begin empties it.
  if(Stationary||!kills.Add(health))return;
  var progress=GetComponent<AsteriusProgress>();if(progress)progress.FurnaceKill(Activation,health);
 }
 void LateUpdate(){
  if(!Active){if(visual)visual.SetActive(false);return;}UpdateVisual(Center);
 }
 internal void UpdateVisual(Vector3 center){
  if(!visual)BuildVisual();
  visual.SetActive(true);visual.transform.position=center;
  // Placing 65 points over 64 steps puts the last point on the first one, which closes the ring.
  for(int i=0;i<65;i++){float angle=i*Mathf.PI*2f/64f;ring.SetPosition(i,new Vector3(Mathf.Cos(angle)*Radius,.025f,Mathf.Sin(angle)*Radius));}
  // The native visual is rebuilt when the radius changes by more than .01, as it does between the
  // 10-unit and 12-unit modes.
  if(native&&Mathf.Abs(native.Radius-Radius)>.01f){Object.Destroy(native.gameObject);native=LegacyNativeVisual.Add(visual.transform,"furnace",Radius,Color.white,Plugin.ReducedEffects.Value);}
 }
 void BuildVisual(){
  visual=new GameObject("AsteriusNativeFurnace");
  ring=visual.AddComponent<LineRenderer>();ring.useWorldSpace=false;ring.positionCount=65;ring.startWidth=ring.endWidth=.025f;if(!lineMaterial)lineMaterial=CombatContent.EffectMaterial;ring.sharedMaterial=lineMaterial;ring.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;ring.receiveShadows=false;ring.startColor=ring.endColor=new Color(.4f,.12f,.02f,.18f);
  native=LegacyNativeVisual.Add(visual.transform,"furnace",Radius,Color.white,Plugin.ReducedEffects.Value);
 }
 void OnDisable(){Clear();}
 void OnDestroy(){if(visual)Object.Destroy(visual);}
 internal GameObject VisualForValidation=>visual;
 internal string DescribeVisual(Camera camera){string value="active="+Active+" stationary="+Stationary+" center="+Center+" foot="+body.footPosition+" visual="+(visual?visual.activeInHierarchy.ToString():"missing")+" particles="+(embers?embers.particleCount:-1)+" camera="+camera.transform.position+" mask="+camera.cullingMask;
  if(UnityEngine.Physics.Raycast(body.corePosition+Vector3.up*2f,Vector3.down,out var ground,10f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))value+=" groundY="+ground.point.y+" footAboveGround="+(body.footPosition.y-ground.point.y)+" centerAboveGround="+(Center.y-ground.point.y);
  if(visual)foreach(var renderer in visual.GetComponentsInChildren<Renderer>(true)){var material=renderer.sharedMaterial;value+="\n"+renderer.name+" enabled="+renderer.enabled+" forcedOff="+renderer.forceRenderingOff+" active="+renderer.gameObject.activeInHierarchy+" layer="+renderer.gameObject.layer+" position="+renderer.transform.position+" bounds="+renderer.bounds+" frustum="+GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(camera),renderer.bounds)+" material="+(material?material.name:"null")+" shader="+(material&&material.shader?material.shader.name:"null")+" supported="+(material&&material.shader&&material.shader.isSupported)+" queue="+(material?material.renderQueue:0);}
  return value;
 }
 public override bool OnSerialize(NetworkWriter writer,bool initialState){
  writer.Write(Active);
  writer.Write(Stationary);
  writer.Write(Center);
  writer.Write(Activation);
  // The remaining time is sent instead of the end time because fixedTime differs between peers,
  // and the reader rebuilds it on its own clock. Fields must be read in the same order they are
  // written.
  writer.Write(Mathf.Max(0f,until-Time.fixedTime));
  return true;
 }
 public override void OnDeserialize(NetworkReader reader,bool initialState){
  Active=reader.ReadBoolean();
  Stationary=reader.ReadBoolean();
  Center=reader.ReadVector3();
  Activation=reader.ReadUInt32();
  until=Time.fixedTime+reader.ReadSingle();
 }
}
}
