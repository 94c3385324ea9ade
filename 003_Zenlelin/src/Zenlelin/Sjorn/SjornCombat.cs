/*
 * Builds Sjorn's shared materials and six network-registered impact effect prefabs. It also tracks
 * falls on the server, so that a hard landing triggers an area hit, an effect and a landing event.
 * SjornController samples the body's foot position every physics step and discards samples after
 * implausibly long moves. It feeds height and grounded state to SjornFallTracker, which returns a
 * non-zero drop only on the step of a qualifying landing. Build must run before Emit, because Emit
 * indexes Prefabs by kind. The controller also keeps a brew aura object alive and tinted while any
 * brew buff is active.
 */
using System; using R2API; using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace Zenlelin.Sjorn
{
 internal static class SjornEffects
 {
  /// <summary>
  /// Prefabs is indexed by effect kind 0–5, and Emit expects Build to have filled the slot it uses.
  /// </summary>
  internal static Material Gold,Stone,Red,Rock; internal static readonly GameObject[] Prefabs=new GameObject[6];
  internal static void Build()
  {
   Gold=Material(new Color(1,.68f,.25f));Stone=Material(new Color(.7f,.8f,.9f));Red=Material(new Color(1,.32f,.1f));
   Rock=Material(new Color(.42f,.36f,.28f));Rock.SetFloat("_EmPower",.08f);
   for(int i=0;i<6;i++)
   {
    // Each temporary host is cloned into a registered prefab and then destroyed at once, so only
    // the clone survives; kind 2 lasts 0.7 s and every other kind lasts 0.45 s.
    var host=new GameObject("SjornEffect"+i);host.AddComponent<EffectComponent>().applyScale=false;
    host.AddComponent<VFXAttributes>().DoNotPool=true;host.AddComponent<DestroyOnTimer>().duration=i==2?.7f:.45f;
    host.AddComponent<SjornImpactVisual>().Kind=i;
    Prefabs[i]=PrefabAPI.InstantiateClone(host,"SjornEffectPrefab"+i,false);
    UnityEngine.Object.DestroyImmediate(host);ContentAddition.AddEffect(Prefabs[i]);
   }
  }
  internal static Material Material(Color color)
  {
   // Albedo and emission both use the white texture, so the color argument alone sets the hue;
   // Build then lowers Rock's emission from 0.65 to 0.08.
   var material=new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader"));material.SetTexture("_MainTex",Texture2D.whiteTexture);
   material.SetColor("_Color",color);material.SetTexture("_EmTex",Texture2D.whiteTexture);material.SetColor("_EmColor",color);
   material.SetFloat("_EmPower",.65f);
   material.SetFloat("_NormalStrength",0);material.SetFloat("_Smoothness",.3f);material.SetFloat("_Cull",0);return material;
  }
  /// <summary>
  /// Only the server spawns the effect, with transmit set so that clients also receive it. The
  /// radius travels as the effect scale, and the direction becomes its facing.
  /// </summary>
  internal static void Emit(int kind,Vector3 point,Vector3 direction,float radius)
  { if(NetworkServer.active)EffectManager.SpawnEffect(Prefabs[kind],new EffectData{origin=point,rotation=Util.QuaternionSafeLookRotation(direction),scale=radius},true); }
  /// <summary>
  /// The line is a child on the parent's layer and uses local-space positions, so it moves with the
  /// parent. The caller fills the count positions afterwards.
  /// </summary>
  internal static LineRenderer Line(Transform parent,string name,Material material,int count,float width)
  {
   var host=new GameObject(name);host.transform.SetParent(parent,false);host.layer=parent.gameObject.layer;
   LineRenderer line=host.AddComponent<LineRenderer>();line.useWorldSpace=false;line.positionCount=count;
   line.sharedMaterial=material;line.startWidth=line.endWidth=width;
   line.numCornerVertices=2;line.numCapVertices=2;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;
   return line;
  }
 }
 internal sealed class SjornFallTracker
 {
  internal bool Armed;internal bool Airborne;internal float Apex;internal float AirTime;
  internal void Reset(){Armed=false;Airborne=false;Apex=AirTime=0f;}
  /// <summary>
  /// Takes one sample per step and returns a drop only on the step the body touches ground. A
  /// landing counts only after an armed takeoff, at least 0.1 s in the air, and a fall from apex
  /// greater than 6. Grounded at 10, apex 20, landing at 12 returns 8; landing at 15 returns 0.
  /// </summary>
  internal float Observe(float height,bool grounded,bool alive,float delta)
  {
   if(!alive){Reset();return 0f;}
   if(grounded)
   {
    float drop=Armed&&Airborne&&AirTime>=.1f?Apex-height:0f;
    Armed=true;Airborne=false;AirTime=0f;Apex=height;
    return drop>6f?drop:0f;
   }
   // Airborne samples are ignored until the body has been seen grounded once, so spawning mid-air
   // or falling just after a reset records nothing.
   if(!Armed)return 0f;
   if(!Airborne){Airborne=true;Apex=Mathf.Max(Apex,height);AirTime=0f;}
   Apex=Mathf.Max(Apex,height);AirTime+=delta;return 0f;
  }
 }
 public sealed class SjornController : MonoBehaviour, RoR2.ITeleportHandler
 {
  private CharacterBody body;private Vector3 lastPosition;private bool sampled;private GameObject aura;
  internal readonly SjornFallTracker Fall=new SjornFallTracker();
  public int Landings{get;private set;}public float LastFall{get;private set;}public int LastLandingHits{get;private set;}
  public bool BrewActive=>body&&(body.HasBuff(Combat.Brew)||body.HasBuff(Combat.Stout)||body.HasBuff(Combat.Frenzy));
  private void Awake(){body=GetComponent<CharacterBody>();}
  public void OnTeleport(Vector3 oldPosition,Vector3 newPosition){ResetFall();} public void ResetFall(){Fall.Reset();sampled=false;} private void OnEnable(){ResetFall();} private void OnDisable(){ResetFall();if(aura)UnityEngine.Object.Destroy(aura);}
  private void FixedUpdate()
  {
   if(!NetworkServer.active||!body||!body.characterMotor)return;bool alive=body.healthComponent&&body.healthComponent.alive;Vector3 position=body.footPosition;
   // A move longer than this in one step is treated as a teleport, and the fall is discarded. With
   // speed 10, moveSpeed 7 and a 0.02 s step, (10+7+20)*0.02*3 is about 2.2, so the floor of 8
   // applies.
   float plausible=Mathf.Max(8,(body.characterMotor.velocity.magnitude+body.moveSpeed+20)*Time.fixedDeltaTime*3);
   if(sampled&&Vector3.Distance(lastPosition,position)>plausible)Fall.Reset();lastPosition=position;sampled=true;
   float drop=Fall.Observe(position.y,body.characterMotor.isGrounded,alive,Time.fixedDeltaTime);
   // A qualifying drop records the fall and counts the landing. It then hits an area at the feet
   // and emits effect kind 3 with radius 12, and only after that raises the landing event with the
   // hit count.
   if(drop>0){LastFall=drop;Landings++;LastLandingHits=Combat.Area(body,position+Vector3.up*.5f,12,-1,6,.5f);SjornEffects.Emit(3,position+Vector3.up*.12f,Vector3.up,12);SjornCombatEvents.OnLanding(body,drop,LastLandingHits);}
  }
  private void LateUpdate()
  {
   bool show=BrewActive&&body.healthComponent&&body.healthComponent.alive;
   if(show&&!aura){aura=new GameObject("SjornBrewAura");aura.AddComponent<SjornBrewVisual>();}
   // Tint precedence is Stout first, then Frenzy, otherwise the plain brew color.
   if(show){aura.transform.position=body.footPosition+Vector3.up*.1f;var visual=aura.GetComponent<SjornBrewVisual>();visual.Tint=body.HasBuff(Combat.Stout)?new Color(.6f,.8f,1):body.HasBuff(Combat.Frenzy)?new Color(1,.2f,.1f):new Color(1,.65f,.2f);}
   else if(aura){UnityEngine.Object.Destroy(aura);aura=null;}
  }
 }
}
