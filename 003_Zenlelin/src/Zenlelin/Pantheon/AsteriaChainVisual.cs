/*
 * Draws a procedural chain effect for an Asteria character, made of one bounded link mesh and two
 * line renderers. Initialize must run first: it finds the chain bones, builds the buffers and the
 * materials, and only then enables drawing. SetPose feeds the endpoints, progress and aim, and
 * also acts as a keepalive. Each LateUpdate picks one shape from Kind and mode, with the first
 * matching branch winning, and retires the effect once poses stop arriving. For one skill and kind
 * pair, camera pre-cull and pre-render hooks re-run LateUpdate so the tip follows the tracked
 * target at render time.
 */
namespace Zenlelin.Pantheon;

using RoR2; using RoR2.Skills; using RoR2.UI; using UnityEngine; using UI=UnityEngine.UI; using Networking=UnityEngine.Networking; using TMPro; using System.Collections.Generic;
/// <summary>
/// An order of 9500 runs LateUpdate after scripts with the default order of 0, so poses and bones
/// set earlier in the frame are already in place.
/// </summary>
[DefaultExecutionOrder(9500)]
internal sealed class AsteriaChainVisual : MonoBehaviour{internal CharacterBody TrackedTarget;bool renderSubscribed,renderRefresh;const int MaxLinks=48,Major=8,Minor=4,VerticesPerLink=Major*Minor;Transform grip,tip;Transform[] chain=new Transform[11];Mesh mesh;MeshRenderer linksRenderer;Material bronze,gold,ivory;LineRenderer trace,crest;Vector3[] vertices=null!,normals=null!;int[] indices=null!;Vector3 from,to,facing=Vector3.forward;float phase,radius;ActionMode mode;bool retired,backhand;float lastPose,recordDuration;internal CharacterBody Owner{get;private set;}internal int SkillId{get;private set;}internal int Kind{get;private set;}internal bool Reduced{get;private set;}internal bool Initialized{get;private set;}internal bool AnchorsValid=>grip&&tip;internal bool Retired=>retired;internal Vector3 GripWorld=>grip?grip.position:from;internal Vector3 NativeTipWorld=>tip?tip.TransformPoint(new Vector3(0,.8173077f,0)):from;internal int LastPoseFrame{get;private set;}=-1;internal int LastRenderFrame{get;private set;}=-1;internal int LastRenderCameraId{get;private set;}internal Vector3 SampledTrackedCore=>SampledTrackedTargetCore;internal uint SampledTrackedTargetNetId=>RenderedTargetNetId;internal float PreRenderEndpointDelta=>BeforeRenderRefreshDrift;
/// <summary>
/// RendererCount counts how many of the three renderers are currently enabled, from 0 to 3.
/// </summary>
internal uint RenderedTargetNetId{get;private set;}internal Vector3 SampledTrackedTargetCore{get;private set;}internal float BeforeRenderRefreshDrift{get;private set;}internal Vector3 SampledGripWorld{get;private set;}internal Vector3 SampledNativeTipWorld{get;private set;}internal Vector3 RenderedStart{get;private set;}internal Vector3 RenderedTip{get;private set;}internal int SupplementalLinks{get;private set;}internal int RendererCount=>(linksRenderer&&linksRenderer.enabled?1:0)+(trace&&trace.enabled?1:0)+(crest&&crest.enabled?1:0);
/// <summary>
/// Bones are only looked up when the model's identity is Asteria; otherwise grip and tip stay null
/// and AnchorsValid is false. backhand is copied from any state machine whose current skill state
/// has the same spec id, and the last match wins.
/// </summary>
internal void Initialize(CharacterBody owner,int kind,int skill,float range,bool reduced,float duration=0){Owner=owner;Kind=kind;SkillId=skill;radius=range;Reduced=reduced;lastPose=Time.unscaledTime;recordDuration=duration;mode=skill>=0?KitCatalog.Get(skill).Mode:ActionMode.Strike;var identity=owner&&owner.modelLocator&&owner.modelLocator.modelTransform?owner.modelLocator.modelTransform.GetComponent<ModelIdentity>():null;if(identity&&identity.Hero==HeroId.Asteria)for(int i=0;i<identity.Names.Length;i++){if(identity.Names[i]=="weapon")grip=identity.Bones[i];for(int n=0;n<11;n++)if(identity.Names[i]=="chain."+n)chain[n]=identity.Bones[i];}tip=chain[10];if(owner)foreach(var machine in owner.GetComponents<EntityStateMachine>())if(machine.state is PantheonSkillState pantheon&&pantheon.Spec!=null&&pantheon.Spec.Id==skill)backhand=pantheon.PresentationBackhand;
bronze=Material("Asteria-owned-bronze-chain",new Color(.56f,.29f,.105f),.5f);gold=Material("Asteria-owned-gold-trace",new Color(1,.73f,.26f),.22f);ivory=Material("Asteria-owned-ivory-crest",new Color(.94f,.86f,.65f),.35f);trace=Line("Asteria-native-chain-trace",ivory,Reduced?.018f:.025f);crest=Line("Asteria-ivory-star-crest",ivory,Reduced?.035f:.055f);
// The torus topology is built once here, and later frames rewrite only vertices and normals.
// Modulo wrapping closes each ring, and each quad becomes two triangles, giving 48×8×4×6 = 9216
// indices.
var linksObject=new GameObject("Asteria-supplemental-links");linksObject.transform.SetParent(transform,false);linksObject.layer=gameObject.layer;mesh=new Mesh{name="Asteria-owned-bounded-link-mesh"};mesh.MarkDynamic();vertices=new Vector3[MaxLinks*VerticesPerLink];normals=new Vector3[vertices.Length];indices=new int[MaxLinks*Major*Minor*6];int o=0;for(int link=0;link<MaxLinks;link++)for(int rib=0;rib<Major;rib++)for(int seg=0;seg<Minor;seg++){int a=link*VerticesPerLink+rib*Minor+seg,b=link*VerticesPerLink+((rib+1)%Major)*Minor+seg,c=link*VerticesPerLink+rib*Minor+(seg+1)%Minor,d=link*VerticesPerLink+((rib+1)%Major)*Minor+(seg+1)%Minor;indices[o++]=a;indices[o++]=b;indices[o++]=c;indices[o++]=c;indices[o++]=b;indices[o++]=d;}mesh.vertices=vertices;mesh.normals=normals;mesh.triangles=indices;linksObject.AddComponent<MeshFilter>().sharedMesh=mesh;linksRenderer=linksObject.AddComponent<MeshRenderer>();linksRenderer.sharedMaterial=bronze;linksRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;linksRenderer.receiveShadows=false;linksRenderer.enabled=false;Initialized=true;
// The renderSubscribed guard stops a repeated Initialize from adding the camera handlers twice.
if(SkillId==51&&Kind==(int)PatientParticleState.EffectKind.Native&&!renderSubscribed){Camera.onPreCull+=RefreshHookForCull;Camera.onPreRender+=RefreshHookForRender;renderSubscribed=true;}}
static Material Material(string name,Color color,float smooth){var m=new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")){name=name};m.SetTexture("_MainTex",Texture2D.whiteTexture);m.SetColor("_Color",color);m.SetFloat("_Smoothness",smooth);m.SetFloat("_SpecularStrength",.35f);m.SetFloat("_NormalStrength",0);return m;}
/// <summary>
/// The width curve narrows the line from full width at its start to 15% at its end.
/// </summary>
LineRenderer Line(string name,Material material,float width){var child=new GameObject(name);child.transform.SetParent(transform,false);child.layer=gameObject.layer;var line=child.AddComponent<LineRenderer>();line.sharedMaterial=material;line.useWorldSpace=true;line.enabled=false;line.widthMultiplier=width;line.widthCurve=new AnimationCurve(new Keyframe(0,1),new Keyframe(.65f,.8f),new Keyframe(1,.15f));line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;line.numCapVertices=2;return line;}
/// <summary>
/// An aim shorter than about 0.03 is ignored, so facing keeps its last usable direction.
/// </summary>
internal void SetPose(Vector3 start,Vector3 end,float progress,Vector3 aim){lastPose=Time.unscaledTime;from=start;to=end;phase=Mathf.Clamp01(progress);if(aim.sqrMagnitude>.001f)facing=aim.normalized;}
/// <summary>
/// For the tracked skill, the live target core overrides the posed end point. If the owner is gone
/// or more than 2 unscaled seconds pass since the last SetPose or Initialize, the effect retires
/// for good.
/// </summary>
void LateUpdate(){if(!Initialized||retired)return;if(SkillId==51&&Kind==(int)PatientParticleState.EffectKind.Native&&TrackedTarget)to=TrackedTarget.corePosition;if(!Owner||Time.unscaledTime-lastPose>2f){Retire();return;}LastPoseFrame=Time.frameCount;SampledGripWorld=GripWorld;SampledNativeTipWorld=NativeTipWorld;bool field=Kind==(int)PatientParticleState.EffectKind.Weather,zone=Kind==(int)PatientParticleState.EffectKind.Zone&&mode==ActionMode.Zone,meteor=mode==ActionMode.Meteor,empower=mode==ActionMode.Empower;
// VerticesPerLink is reused here as a link count of 32. A record duration above 0.9 selects the
// sigil and anything shorter selects the burst.
if(Kind==(int)PatientParticleState.EffectKind.Zone&&meteor){RenderedStart=RenderedTip=from;trace.enabled=false;crest.enabled=false;linksRenderer.enabled=true;if(recordDuration>.9f)Sigil(from,radius,Reduced?24:48);else Burst(from,radius,Reduced?16:VerticesPerLink);return;}
if(Kind==(int)PatientParticleState.EffectKind.Zone&&(mode==ActionMode.Guard||mode==ActionMode.Leap)){RenderedStart=RenderedTip=from;trace.enabled=false;crest.enabled=false;linksRenderer.enabled=true;Burst(from,radius,Reduced?16:VerticesPerLink);return;}
if(Kind==(int)PatientParticleState.EffectKind.StateMotif&&(mode==ActionMode.Guard||mode==ActionMode.Flight||mode==ActionMode.Dash||mode==ActionMode.Leap)){StateMotif();return;}
// Only Native or Tracked kinds in Pull or Pierce mode draw a link chain between the endpoints.
// SupplementalLinks resets each frame, so it only reports links drawn this frame.
bool native=!field&&!zone&&!empower&&!meteor&&(Kind==(int)PatientParticleState.EffectKind.Native||Kind==(int)PatientParticleState.EffectKind.Tracked)&&(mode==ActionMode.Pull||mode==ActionMode.Pierce);linksRenderer.enabled=native&&AnchorsValid;SupplementalLinks=0;
// The star size peaks mid-action. At phase 0.5 it is 0.22 + 0.12 = 0.34.
if(native&&AnchorsValid){RenderedStart=NativeTipWorld;RenderedTip=to;DrawLinks(RenderedStart,RenderedTip,Reduced?12:24);trace.enabled=false;Star(RenderedTip,.22f+Mathf.Sin(phase*Mathf.PI)*.12f);return;}
// The burst radius is capped at 3 whatever range was passed in.
if(field){trace.enabled=false;RenderedStart=RenderedTip=from;linksRenderer.enabled=true;Burst(from,Mathf.Min(radius,3f),Reduced?12:24);Star(from,.18f);return;}
if(zone||empower){RenderedStart=RenderedTip=from;trace.enabled=false;crest.enabled=false;linksRenderer.enabled=true;if(zone)Sigil(from,radius,Reduced?24:48);else Laurel(from);return;}
// The tip eases along with phase squared, so at phase 0.5 it is 25% of the way. The chain hangs
// from a point 2.5 units above the tip, which drops to 0.3.
if(meteor&&Kind==(int)PatientParticleState.EffectKind.Sustained){RenderedTip=Vector3.Lerp(from,to,phase*phase);RenderedStart=RenderedTip+Vector3.up*Mathf.Lerp(2.5f,.3f,phase);linksRenderer.enabled=true;DrawLinks(RenderedStart,RenderedTip,Reduced?8:12);trace.enabled=false;Star(RenderedTip,.35f);return;}
RenderedStart=GripWorld;RenderedTip=NativeTipWorld;trace.enabled=AnchorsValid;crest.enabled=false;
// The trace runs through the grip, the eleven bones and the native tip, 13 points in all. A
// missing bone reuses the tip position so the count never changes.
if(AnchorsValid){bool hold=Kind==(int)PatientParticleState.EffectKind.Zone&&mode==ActionMode.Lash&&phase<.35f;trace.positionCount=hold?14:13;trace.SetPosition(0,grip.position);for(int i=0;i<11;i++)trace.SetPosition(i+1,chain[i]?chain[i].position:tip.position);trace.SetPosition(12,NativeTipWorld);
if(hold){
// OrbitGrasp skills spin a full turn over the phase. Other skills sweep from -0.65 to 0.65 radians
// over phase 0 to 0.35, mirrored for backhand, so phase 0.175 aims straight along facing. Sixteen
// extra points, at indices 13 to 28, then trace a sagging arc out to the rendered tip.
float angle=SkillId%12==(int)KitSkill.OrbitGrasp?phase*Mathf.PI*2f:Mathf.Lerp(-.65f,.65f,phase/.35f)*(backhand?-1:1);Vector3 aim=Quaternion.AngleAxis(angle*Mathf.Rad2Deg,Vector3.up)*facing;RenderedTip=from+Vector3.up+aim*radius;trace.positionCount=29;Vector3 outward=RenderedTip-NativeTipWorld;Vector3 sideForOval=Vector3.Cross(outward.normalized,Vector3.up);if(sideForOval.sqrMagnitude<.01f)sideForOval=Vector3.right;sideForOval.Normalize();Vector3 arc=(sideForOval*.65f+Vector3.down*.35f)*Mathf.Min(outward.magnitude*.12f,2f);for(int i=0;i<16;i++){float u=(i+1)/16f;trace.SetPosition(13+i,Vector3.Lerp(NativeTipWorld,RenderedTip,u)+arc*Mathf.Sin(u*Mathf.PI));}
linksRenderer.enabled=true;DrawLinks(NativeTipWorld,RenderedTip,Reduced?12:24);Star(RenderedTip,.17f);}}
if(Kind==(int)PatientParticleState.EffectKind.StateMotif&&mode==ActionMode.Flight&&!Reduced)Star(GripWorld,.15f);}
/// <summary>
/// Lengths below 0.08 or above 45 hide the links. The arc pushes sideways and down by 12% of the
/// length, capped at 2, and peaks mid-span through sin. The tangent is that curve's derivative. For
/// example, length 10 with 24 links gives a spacing of about 0.42, an arc scale of 1.2, and a taper
/// from 1 down to 0.45.
/// </summary>
void DrawLinks(Vector3 start,Vector3 end,int count){float length=Vector3.Distance(start,end);if(length<.08f||length>45f){linksRenderer.enabled=false;return;}SupplementalLinks=count;Vector3 across=Vector3.Cross((end-start)/length,Vector3.up);if(across.sqrMagnitude<.01f)across=Vector3.right;across.Normalize();Vector3 arc=(across*.65f+Vector3.down*.35f)*Mathf.Min(length*.12f,2f);for(int i=0;i<count;i++){float u=(i+.5f)/count;Vector3 center=Vector3.Lerp(start,end,u)+arc*Mathf.Sin(u*Mathf.PI),tangent=(end-start)+arc*(Mathf.Cos(u*Mathf.PI)*Mathf.PI);WriteLink(i,center,tangent,length/count,Mathf.Lerp(1,.45f,u));}Commit(count,end);}
void WriteLink(int link,Vector3 center,Vector3 tangent,float spacing,float taper=1){
// Even and odd links lie in perpendicular planes so neighbours appear interlocked. For a spacing
// of 0.42, wide is about 0.24 and depth is about 0.13 before taper.
Vector3 axis=tangent.normalized,side=Vector3.Cross(axis,Vector3.up);if(side.sqrMagnitude<.01f)side=Vector3.right;side.Normalize();Vector3 up=Vector3.Cross(axis,side).normalized,latitude=link%2==0?side:up;float wide=spacing*.58f,depth=Mathf.Min(.15f,spacing*.32f)*taper,swell=(Reduced?.02f:.028f)*taper;
// Points are stored in this component's local space, which is valid because the link object was
// parented with an identity local transform.
for(int rib=0;rib<Major;rib++){float heel=rib*Mathf.PI*2/Major;for(int segment=0;segment<Minor;segment++){int v=link*VerticesPerLink+rib*Minor+segment;float helix=segment*Mathf.PI*2/Minor;Vector3 normal=(axis*Mathf.Cos(heel)+latitude*Mathf.Sin(heel))*Mathf.Cos(helix)+Vector3.Cross(axis,latitude)*Mathf.Sin(helix),point=center+axis*(Mathf.Cos(heel)*wide)+latitude*(Mathf.Sin(heel)*depth)+normal*swell;vertices[v]=transform.InverseTransformPoint(point);normals[v]=transform.InverseTransformDirection(normal);}}}
/// <summary>
/// Unused link slots collapse onto the end point and so draw nothing. Bounds are recalculated so
/// culling matches the new shape.
/// </summary>
void Commit(int count,Vector3 end){SupplementalLinks=count;for(int i=count*VerticesPerLink;i<vertices.Length;i++){vertices[i]=transform.InverseTransformPoint(end);normals[i]=Vector3.up;}mesh.vertices=vertices;mesh.normals=normals;mesh.RecalculateBounds();}
/// <summary>
/// The links are split into four quarter arcs, each covering 0.36π of its 0.5π quadrant and
/// drifting with phase. With 48 links, each arc holds 12.
/// </summary>
void Sigil(Vector3 center,float r,int count){for(int i=0;i<count;i++){int rings=count/4;float unit=(i%rings+.5f)/rings,angle=i/rings*Mathf.PI*.5f+unit*Mathf.PI*.36f+phase*.35f;Vector3 heading=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));WriteLink(i,center+heading*r+Vector3.up*.13f,Vector3.Cross(Vector3.up,heading),r*Mathf.PI*.36f/rings,.8f);}Commit(count,center);}
/// <summary>
/// The count is rounded down to a multiple of 8, with at least one ring. This gives 8 rays 45°
/// apart, each tilted upward. With 32 links there are 4 per ray, tapered 1, 0.8, 0.6 and 0.4, and
/// the ray length eases from 0.18 toward min(0.4r, 2) as phase rises.
/// </summary>
void Burst(Vector3 center,float r,int count){int seg=8;int rings=Mathf.Max(1,count/seg);count=rings*seg;float len=Mathf.Lerp(.18f,Mathf.Min(r*.4f,2),Mathf.Sin(phase*Mathf.PI*.5f));for(int i=0;i<count;i++){float angle=i/rings*Mathf.PI*2/seg;Vector3 h=new Vector3(Mathf.Cos(angle),.3f,Mathf.Sin(angle)).normalized;WriteLink(i,center+Vector3.up*.15f+h*((i%rings+.5f)*len/rings),h,len/rings,1-i%rings*.2f);}Commit(count,center);}
/// <summary>
/// The links form an arc over the head 1.65 units up, spanning -2.5 to 2.5 radians in the plane
/// across facing.
/// </summary>
void Laurel(Vector3 center){int count=Reduced?12:20;Vector3 side=Vector3.Cross(facing,Vector3.up).normalized;if(side.sqrMagnitude<.1f)side=Vector3.right;for(int i=0;i<count;i++){float unit=Mathf.Lerp(-2.5f,2.5f,i/(float)(count-1));Vector3 h=side*Mathf.Sin(unit)+Vector3.up*Mathf.Cos(unit);WriteLink(i,center+Vector3.up*1.65f+h*.65f,h,.15f,.7f);}Commit(count,center);} 
void StateMotif(){
RenderedStart=GripWorld;RenderedTip=NativeTipWorld;trace.enabled=false;crest.enabled=false;linksRenderer.enabled=true;
// The facing direction is flattened to the horizontal, with forward as the fallback when it is
// near vertical.
Vector3 back=Vector3.ProjectOnPlane(facing,Vector3.up).normalized;if(back.sqrMagnitude<.1f)back=Vector3.forward;Vector3 side=Vector3.Cross(Vector3.up,back);
if(mode==ActionMode.Guard){
// Guard draws an X of two diagonal legs, each 1.7 units long, centred 0.7 units from the core
// along the flattened facing.
Vector3 c=Owner.corePosition+back*.7f;int count=Reduced?6:10;for(int x=0;x<count*2;x++){int h=x/count;float t=(x%count+.5f)/count;Vector3 leg=(side*(h==0?1:-1)+Vector3.up).normalized;WriteLink(x,c+leg*((t-.5f)*1.7f),leg,1.7f/count);}Commit(count*2,c);return;}
linksRenderer.enabled=false;trace.enabled=true;crest.enabled=!Reduced;trace.positionCount=9;crest.positionCount=9;
// The other motifs draw two mirrored trails swaying on scaled time. The crest trail is skipped
// when Reduced.
Vector3 root=Owner.corePosition-back*.6f;for(int i=0;i<9;i++){float u=i/8f,sway=Mathf.Sin(u*Mathf.PI)*(.6f+.1f*Mathf.Sin(Time.time*4f));trace.SetPosition(i,root-back*u*1.8f+side*sway+Vector3.up*(.2f-u*.3f));if(!Reduced)crest.SetPosition(i,root-back*u*1.8f-side*sway+Vector3.up*(.2f-u*.3f));}}
/// <summary>
/// The nine points alternate between full and 30% reach at 45° steps and end back at the first
/// point, forming a closed star in the plane across facing.
/// </summary>
void Star(Vector3 point,float size){crest.enabled=true;crest.positionCount=9;Vector3 outward=Vector3.Cross(facing,Vector3.up);if(outward.sqrMagnitude<.01f)outward=Vector3.right;outward.Normalize();for(int i=0;i<9;i++){float angle=i*Mathf.PI/4;float reach=i%2==0?size:size*.3f;crest.SetPosition(i,point+outward*Mathf.Cos(angle)*reach+Vector3.up*Mathf.Sin(angle)*reach);}}
/// <summary>
/// renderRefresh blocks re-entry, and finally clears it even if LateUpdate throws.
/// </summary>
void RefreshHookForCull(Camera camera){if(!camera||!Initialized||retired||!isActiveAndEnabled||!TrackedTarget||renderRefresh)return;renderRefresh=true;try{LateUpdate();}finally{renderRefresh=false;}}
void RefreshHookForRender(Camera camera){if(!camera||!Initialized||retired||!isActiveAndEnabled||!TrackedTarget||renderRefresh)return;
// These samples are taken before the refresh, so the drift measures how far the previously drawn
// tip lags the target's current core.
SampledTrackedTargetCore=TrackedTarget.corePosition;BeforeRenderRefreshDrift=Vector3.Distance(RenderedTip,SampledTrackedTargetCore);RenderedTargetNetId=TrackedTarget.GetComponent<Networking.NetworkIdentity>().netId.Value;
LastRenderFrame=Time.frameCount;LastRenderCameraId=camera.GetInstanceID();renderRefresh=true;try{LateUpdate();}finally{renderRefresh=false;}}
void UnsubscribeRender(){if(!renderSubscribed)return;Camera.onPreCull-=RefreshHookForCull;Camera.onPreRender-=RefreshHookForRender;renderSubscribed=false;}
/// <summary>
/// Only the mesh and the materials created here are added; the child objects and renderers are not.
/// </summary>
internal void CollectOwnedResources(List<UnityEngine.Object> resources){if(mesh)resources.Add(mesh);if(bronze)resources.Add(bronze);if(gold)resources.Add(gold);if(ivory)resources.Add(ivory);}
/// <summary>
/// Retirement is permanent: the retired flag stops both LateUpdate and the camera hooks, so later
/// SetPose calls have no effect.
/// </summary>
internal void Retire(){UnsubscribeRender();retired=true;SupplementalLinks=0;if(trace)trace.enabled=false;if(crest)crest.enabled=false;if(linksRenderer)linksRenderer.enabled=false;}
/// <summary>
/// Disabling also retires, so re-enabling the component does not resume drawing. Destroy frees the
/// mesh and materials this component created.
/// </summary>
void OnDisable(){Retire();}void OnDestroy(){UnsubscribeRender();if(mesh)Destroy(mesh);if(bronze)Destroy(bronze);if(gold)Destroy(gold);if(ivory)Destroy(ivory);}}
