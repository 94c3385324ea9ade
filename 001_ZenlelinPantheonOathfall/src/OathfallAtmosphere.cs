/*
 * Gives the active scene a procedural sky and sun. Build attaches the component and sets linear
 * fog, trilight ambient light and a cool fill light. It turns any directional Light on the same
 * object toward a fixed low sun, then starts an Addressables load of a vertex-colour shader. Once
 * that shader loads, two materials are made and DrawSky is hooked into Camera.onPreCull. Each
 * qualifying game camera then gets its own grid mesh near its far plane and a ring-shaped sun
 * mesh, both coloured on the CPU by SkyColor and cached in SkyView records. A static instance
 * exposes readiness and counters, and OnDestroy unhooks everything and frees the meshes, materials
 * and shader handle.
 */
using System; using System.Collections; using System.Collections.Generic;
using R2 = RoR2; using UnityEngine; using UnityEngine.AddressableAssets; using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering; using UnityEngine.SceneManagement;
namespace Zenlelin.Pantheon.Oathfall {
 internal sealed class OathfallAtmosphere : MonoBehaviour {
  /// <summary>
  /// The sky grid has 65×33 = 2145 vertices and 64·32·6 = 12288 triangle indices per camera.
  /// </summary>
  const string ShaderKey="RoR2/Base/Shaders/HGVertexOnly.shader"; const int Columns=64, Rows=32, MaxCameras=6, SunSegments=64;
  AsyncOperationHandle<Shader> shaderHandle;
  bool requested,subscribed; Material sky,sunMaterial; Vector3 sunset; Light ownedSun;
  readonly List<SkyView> views=new List<SkyView>();
  static OathfallAtmosphere instance;
  int submissions,sunSubmissions; string skyError;
  /// <summary>
  /// A light shines along its forward axis, so the direction toward the sun is minus forward.
  /// Without an owned directional sun, the fixed direction is used.
  /// </summary>
  internal static Vector3 SunDirection { get{ return instance && instance.ownedSun?-instance.ownedSun.transform.forward:new Vector3(-.40f,.19f,.90f).normalized; } }
  /// <summary>
  /// rotation, fov, aspect and cloudTick record what the colours were last computed for. used holds
  /// the frame count for eviction, and the flags make each log line print once per camera.
  /// </summary>
  class SkyView { internal Camera camera; internal Mesh mesh,sunMesh; internal Color[] colors,sunColors; internal Vector3[] sunVertices; internal Quaternion rotation; internal float fov,aspect; internal bool colored,submitted,sunReported,sunDrawReported; internal int used,cloudTick; }
  /// <summary>
  /// Stays false after a shader failure, before loading finishes, while disabled, or once another
  /// scene is active.
  /// </summary>
  internal static bool SkyReady {get{ return instance&&instance.sky&&instance.subscribed&&SceneManager.GetActiveScene()==instance.gameObject.scene&&instance.skyError==null; } }
  internal static int SkySubmissions{get{return instance?instance.submissions:0;}}
  internal static string SkyStatus{get{return instance?"requested="+instance.requested+" loaded="+(instance.sky!=null)+" subscribed="+instance.subscribed+" cameraMeshes="+instance.views.Count+" submissions="+instance.submissions+" sunSubmissions="+instance.sunSubmissions+" ownedSun="+(instance.ownedSun!=null)+" error="+(instance.skyError??"NONE"):"no owned atmosphere";}}
  /// <summary>
  /// Throws unless the object is in the active scene. A repeat call on the same object returns
  /// early, so lighting changes such as the intensity scaling are applied only once.
  /// </summary>
  internal static void Build(GameObject owned){ if(!owned||SceneManager.GetActiveScene()!=owned.scene) throw new InvalidOperationException("Atmosphere requires the active owned scene"); if(owned.GetComponent<OathfallAtmosphere>())return;
   // instance is set first so that SunDirection, read at the end of Build, resolves through this
   // component's light.
   var a=owned.AddComponent<OathfallAtmosphere>(); instance=a;
   OathfallNativeFog.Build(owned);
   RenderSettings.fog=true; RenderSettings.fogMode=FogMode.Linear; RenderSettings.fogColor=new Color(.46f,.46f,.49f); RenderSettings.fogStartDistance=160f; RenderSettings.fogEndDistance=1000f;
   RenderSettings.skybox=null; a.ownedSun=owned.GetComponent<Light>();
   // LookRotation(-u) makes minus forward equal u. A missing or non-directional light leaves
   // ownedSun null, so the fixed direction applies. sunset is that direction flattened to the
   // horizon, about (-.41, 0, .91), and drives the warm glow in SkyColor.
   if(a.ownedSun&&a.ownedSun.type==LightType.Directional){var u=new Vector3(-.40f,.19f,.90f).normalized;a.ownedSun.transform.rotation=Quaternion.LookRotation(-u,Vector3.up);a.ownedSun.intensity*=1.08f;a.ownedSun.color=new Color(1f,.685f,.43f);RenderSettings.sun=a.ownedSun;
    Debug.Log("OATHFALL owned orange sun direction="+u+" intensity="+a.ownedSun.intensity+" colorAndIntensityFixed=True orientationFixed=True");
   } else a.ownedSun=null; a.ConfigureLighting(owned); a.sunset=SunDirection; a.sunset.y=0f; a.sunset.Normalize(); a.StartCoroutine(a.LoadSky()); }
  /// <summary>
  /// The fill light is parented to owned, so it goes away with that object. It casts no shadows and
  /// is forced to per-pixel lighting.
  /// </summary>
  void ConfigureLighting(GameObject owned){
   RenderSettings.ambientMode=AmbientMode.Trilight;
   RenderSettings.ambientSkyColor=new Color(.34f,.46f,.60f);RenderSettings.ambientEquatorColor=new Color(.43f,.47f,.52f);RenderSettings.ambientGroundColor=new Color(.19f,.25f,.33f);RenderSettings.ambientIntensity=1f;
   var fill=new GameObject("OathfallCoolSkyFill");fill.transform.SetParent(owned.transform,false);Light light=fill.AddComponent<Light>();
   // Its forward has y = -.78, so the fill shines downward from above.
   light.type=LightType.Directional;fill.transform.rotation=Quaternion.LookRotation(new Vector3(-.40f,-.78f,.48f).normalized,Vector3.up);light.color=new Color(.64f,.75f,.91f);light.intensity=.24f;light.shadows=LightShadows.None;light.renderMode=LightRenderMode.ForcePixel;
   Debug.Log("OATHFALL lighting ambientMode=Trilight ambientIntensity=1 coolSkyFill=.24 towardFill="+(-light.transform.forward)+" fixedDirection=True fillShadows=False nativeLitMaterialsUnchanged=True exposureUnchanged=True");}
  /// <summary>
  /// requested becomes true only if the load call did not throw. The !this check stops the
  /// coroutine if the component was destroyed while it waited.
  /// </summary>
  IEnumerator LoadSky(){ try{ shaderHandle=Addressables.LoadAssetAsync<Shader>(ShaderKey); requested=true; }catch(Exception e){skyError=e.ToString();Debug.LogWarning("OATHFALL sky shader request failed: "+e);} if(!requested)yield break; yield return shaderHandle; if(!this)yield break;
   // On failure skyError is set, sky stays null and nothing is ever drawn.
   if(shaderHandle.Status!=AsyncOperationStatus.Succeeded||!shaderHandle.Result||!shaderHandle.Result.isSupported){ skyError="Native shader load/support failure: "+ShaderKey+" status="+shaderHandle.Status;Debug.LogWarning("OATHFALL sky unavailable; "+skyError);yield break;}
   // Queue 3000 is Unity's transparent range. The sun material is copied from sky, so it shares
   // the shader and tint.
   sky=new Material(shaderHandle.Result){name="Oathfall-owned-amber-blue-sky",renderQueue=3000}; sky.SetColor("_TintColor",Color.white); sunMaterial=new Material(sky){name="Oathfall-owned-orange-sun-disk",renderQueue=3000}; Subscribe(); Debug.Log("OATHFALL sky ready shader="+sky.shader.name+" cameraSpecificDraw=True noCollider=True shadows=False maxCameraMeshes="+MaxCameras); }
  /// <summary>
  /// Called both here and from OnEnable, so whichever happens last with the material present hooks
  /// the callback; the flag prevents a double subscription.
  /// </summary>
  void Subscribe(){ if(!subscribed&&sky&&isActiveAndEnabled){Camera.onPreCull+=DrawSky;subscribed=true;} }
  void OnEnable(){Subscribe();} void OnDisable(){ if(subscribed){Camera.onPreCull-=DrawSky;subscribed=false;} }
  /// <summary>
  /// Uses the run stopwatch when a run exists, otherwise Time.time, as the clock for cloud drift.
  /// </summary>
  static float CosmeticClock{get{return R2.Run.instance?R2.Run.instance.GetRunStopwatch():Time.time;}}
  static void DestroyView(SkyView view){ if(view.mesh)Destroy(view.mesh); if(view.sunMesh)Destroy(view.sunMesh); }
  SkyView View(Camera camera){
   // Destroyed cameras compare false, so their meshes are freed before lookup.
   for(int i=views.Count-1;i>=0;i--) if(!views[i].camera){DestroyView(views[i]);views.RemoveAt(i);}
   foreach(var view in views) if(view.camera==camera){view.used=Time.frameCount;return view;}
   // At six views, the least recently used one is evicted.
   if(views.Count>=MaxCameras){int oldest=0;for(int i=1;i<views.Count;i++)if(views[i].used<views[oldest].used)oldest=i;DestroyView(views[oldest]);views.RemoveAt(oldest);}
   var vertices=new Vector3[(Rows+1)*(Columns+1)];var triangles=new int[Columns*Rows*6];int count=0;
   // Vertices span -1..1 at z = 0; DrawSky's matrix stretches them over the frustum.
   for(int y=0;y<=Rows;y++)for(int x=0;x<=Columns;x++)vertices[y*(Columns+1)+x]=new Vector3(x/(float)Columns*2f-1f,y/(float)Rows*2f-1f,0f);
   // Each cell becomes two triangles: a is bottom-left, b is to its right, c is above a, and d is
   // above b.
   for(int y=0;y<Rows;y++)for(int x=0;x<Columns;x++){int a=y*(Columns+1)+x,b=a+1,c=a+Columns+1,d=c+1;triangles[count++]=a;triangles[count++]=c;triangles[count++]=b;triangles[count++]=b;triangles[count++]=c;triangles[count++]=d;}
   var mesh=new Mesh{name="Oathfall-sky-camera-"+camera.GetInstanceID()};mesh.vertices=vertices;mesh.triangles=triangles;mesh.RecalculateBounds();
   var created=new SkyView{camera=camera,mesh=mesh,colors=new Color[vertices.Length],used=Time.frameCount};
   // The sun mesh has centre vertex 0 plus four rings of 64 vertices. The rings at radius .85 and
   // 1 form the disk; 1.35 and 2 form the halo.
   float[] radii={.85f,1f,1.35f,2f};created.sunVertices=new Vector3[1+SunSegments*radii.Length];var triangles2=new List<int>();
   // Ring 0 fans to the centre. Outer rings stitch quads to the previous ring, where o and p are c
   // and d one ring inward.
   for(int r=0;r<radii.Length;r++)for(int i=0;i<SunSegments;i++){float a=i*Mathf.PI*2f/SunSegments;created.sunVertices[1+r*SunSegments+i]=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0f)*radii[r];int j=(i+1)%SunSegments,c=1+r*SunSegments+i,d=1+r*SunSegments+j;if(r==0){triangles2.Add(0);triangles2.Add(d);triangles2.Add(c);}else{int o=c-SunSegments,p=d-SunSegments;triangles2.Add(o);triangles2.Add(p);triangles2.Add(c);triangles2.Add(c);triangles2.Add(p);triangles2.Add(d);}}
   created.sunMesh=new Mesh{name="Oathfall-sun-camera-"+camera.GetInstanceID()};created.sunMesh.vertices=created.sunVertices;created.sunMesh.triangles=triangles2.ToArray();created.sunMesh.RecalculateBounds();created.sunColors=new Color[created.sunVertices.Length];
   views.Add(created);return created; }
  /// <summary>
  /// InverseLerp clamps, so Ramp is 0 below a and 1 above b.
  /// </summary>
  static float Ramp(float a,float b,float value){return Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(a,b,value));}
  /// <summary>
  /// Vertical gradient: dark to rose up to vertical .02, rose to grey up to .24, then grey to blue
  /// toward the zenith.
  /// </summary>
  Color SkyColor(Vector3 direction,float time){float vertical=direction.y;Color rose=new Color(.55f,.42f,.40f),gray=new Color(.29f,.38f,.47f),blue=new Color(.15f,.22f,.30f),dark=new Color(.105f,.150f,.230f);
   // SmoothStep clamps, so anything below -.42 stays dark. For example, vertical .13 gives t = .5,
   // halfway between rose and grey.
   Color color=vertical<.02f?Color.Lerp(dark,rose,Mathf.SmoothStep(0f,1f,(vertical+.42f)/.44f)):vertical<.24f?Color.Lerp(rose,gray,Mathf.SmoothStep(0f,1f,(vertical-.02f)/.22f)):Color.Lerp(gray,blue,Mathf.SmoothStep(0f,1f,(vertical-.24f)/.76f));
   Vector3 horizontalDirection=new Vector3(direction.x,0f,direction.z).normalized;
   // Alignment with sunset raised to the 7th power, times a Gaussian centred at vertical .035 with
   // width .16. Looking straight at the sunset at .035 gives 1, a 74% blend toward orange.
   float sunAffinity=Mathf.Pow(Mathf.Max(0f,Vector3.Dot(horizontalDirection,sunset)),7f)*Mathf.Exp(-Mathf.Pow((vertical-.035f)/.16f,2f));
   color=Color.Lerp(color,new Color(.94f,.54f,.27f),sunAffinity*.74f);color.a=1f;
   // Clouds drift .0018 noise units per clock second.
   float scroll=time*.0018f,lowNoise=Mathf.PerlinNoise(horizontalDirection.x*1.6f+17f,vertical*3.5f+horizontalDirection.z*.8f)*.45f;
   float x=horizontalDirection.x*2.8f+horizontalDirection.z*.7f+scroll,y=vertical*8.5f+horizontalDirection.z*2.4f+lowNoise,cloudNoise=Mathf.PerlinNoise(x,y)*.76f+Mathf.PerlinNoise(x*2.1f+23f,y*1.7f-scroll*.4f)*.24f;
   // Clouds appear only from about vertical .035 upward and fade out between .54 and .79.
   float cloudCoverage=Ramp(.49f,.70f,cloudNoise)*Ramp(.035f,.16f,vertical)*(1f-Ramp(.54f,.79f,vertical));
   // Cloud tint warms with sunAffinity and is mixed in at no more than 24%.
   color=Color.Lerp(color,Color.Lerp(new Color(.43f,.46f,.52f),new Color(.74f,.57f,.44f),sunAffinity),cloudCoverage*.24f);
   // In linear colour space the gamma-authored colour is converted before use as a vertex colour.
   return QualitySettings.activeColorSpace==ColorSpace.Linear?color.linear:color;
  }
  void DrawSky(Camera camera){
   if(!sky||!isActiveAndEnabled||SceneManager.GetActiveScene()!=gameObject.scene||!camera||camera.orthographic||camera.cameraType!=CameraType.Game)return;
   // Cameras that do not render the world layer are skipped, as are near/far ranges thinner than
   // 1.
   int layer=R2.LayerIndex.world.intVal;if((camera.cullingMask&(1<<layer))==0||camera.farClipPlane<=camera.nearClipPlane+1f)return;
   // cloudTick changes twice per second, forcing a recolour at 2 Hz even when the camera is still.
   var view=View(camera);Quaternion rotation=camera.transform.rotation;float tan=Mathf.Tan(camera.fieldOfView*Mathf.Deg2Rad*.5f),aspect=camera.aspect;float skyClock=CosmeticClock;int cloudTick=Mathf.FloorToInt(skyClock*2f);
   // Recolours when the view turns more than .02° or fov or aspect changes. Each vertex ray is
   // built in camera space from the frustum half-extents and rotated to world space.
   if(!view.colored||view.cloudTick!=cloudTick||Quaternion.Angle(view.rotation,rotation)>.02f||Mathf.Abs(view.fov-camera.fieldOfView)>.001f||Mathf.Abs(view.aspect-aspect)>.001f){for(int y=0;y<=Rows;y++)for(int x=0;x<=Columns;x++){Vector3 direction=new Vector3(((x/(float)Columns*2f-1f)*tan*aspect),((y/(float)Rows*2f-1f)*tan),1f).normalized;view.colors[y*(Columns+1)+x]=SkyColor(rotation*direction,skyClock);}view.mesh.colors=view.colors;view.rotation=rotation;view.fov=camera.fieldOfView;view.aspect=aspect;view.colored=true;view.cloudTick=cloudTick;}
   // The plane sits at 90% of far clip, scaled to the frustum half-extents there with 0.1%
   // overscan. With far 1000 and fov 60 it sits at 900 with a half-height of about 519.6.
   float distance=camera.farClipPlane*.9f;var matrix=Matrix4x4.TRS(camera.transform.position+camera.transform.forward*distance,rotation,new Vector3(distance*tan*aspect*1.001f,distance*tan*1.001f,1f));
   // Drawn only for this camera on the world layer, with no shadows or light probes; the sun
   // follows so it lies in front.
   Graphics.DrawMesh(view.mesh,matrix,sky,layer,camera,0,null,ShadowCastingMode.Off,false,null,LightProbeUsage.Off,null);DrawSun(view,camera,distance,layer,skyClock);
   submissions++;if(!view.submitted){view.submitted=true;Debug.Log("OATHFALL sky draw submitted camera="+camera.name+" path="+camera.actualRenderingPath+" farPlane="+distance+" vertices="+view.colors.Length+" transparentSort="+camera.transparencySortMode+" axis="+camera.transparencySortAxis+" collision=False shadows=False");}
  }
  /// <summary>
  /// The sun plane lies at 81% of far clip, nearer than the sky plane.
  /// </summary>
  void DrawSun(SkyView view,Camera camera,float distance,int layer,float skyClock){
   distance*=.9f;
   Vector3 sun=SunDirection,local=Quaternion.Inverse(camera.transform.rotation)*sun;
   if(!view.sunReported){view.sunReported=true;Debug.Log("OATHFALL sun camera="+camera.name+" worldDirection="+sun.ToString("F4")+" facing="+local.z+" angularRadiusDegrees=1.45");}
   // Skips a sun behind or nearly beside the camera, where dividing by local.z would blow up.
   if(local.z<=.01f||!sunMaterial)return;
   float tan=Mathf.Tan(camera.fieldOfView*Mathf.Deg2Rad*.5f);
   // Twice the 1.45° disk radius, matching the radius-2 halo, pads the on-screen test so a halo at
   // the screen edge still draws.
   float apparentRadius=Mathf.Tan(.0506145469f)/local.z;
   if((Mathf.Abs(local.x/local.z)>tan*camera.aspect+apparentRadius)||(Mathf.Abs(local.y/local.z)>tan+apparentRadius))return;
   // Dividing by local.z keeps the disk's angular size fixed once it is placed at depth distance
   // off-axis.
   float spriteScale=distance*Mathf.Tan(.025307275f)/local.z;
   Vector3 position=camera.transform.position+sun*(distance/local.z);
   // The world ray through each sun vertex is used to sample the sky behind it.
   for(int i=0;i<view.sunColors.Length;i++){var vertex=view.sunVertices[i];float radius=vertex.magnitude;Vector3 vector=(sun*(distance/local.z)+camera.transform.right*(vertex.x*spriteScale)+camera.transform.up*(vertex.y*spriteScale)).normalized;
    Color skyBehind=SkyColor(vector,skyClock),display=Color.Lerp(new Color(1f,.7f,.31f),new Color(.98f,.38f,.09f),Mathf.Clamp01(radius));
    if(QualitySettings.activeColorSpace==ColorSpace.Linear)display=display.linear;
    // Inside radius 1 the disk runs from pale orange at the centre to deep orange. The halo adds
    // at most 10% of that colour over the sky and fades to pure sky at radius 2.
    view.sunColors[i]=radius<=1f?display:Color.Lerp(skyBehind,display,(1f-Ramp(1f,2f,radius))*.1f);}
   // The camera's rotation makes the sun mesh face the camera like a billboard.
   view.sunMesh.colors=view.sunColors;Graphics.DrawMesh(view.sunMesh,Matrix4x4.TRS(position,camera.transform.rotation,Vector3.one*spriteScale),sunMaterial,layer,camera,0,null,ShadowCastingMode.Off,false,null,LightProbeUsage.Off,null);sunSubmissions++;
   if(!view.sunDrawReported){view.sunDrawReported=true;Debug.Log("OATHFALL orange sun draw submitted camera="+camera.name+" direction="+sun.ToString("F4")+" facing="+local.z+" viewport="+new Vector2(.5f+.5f*local.x/local.z/(tan*camera.aspect),.5f+.5f*local.y/local.z/tan)+" collider=False shadows=False");}
  }
  /// <summary>
  /// instance is cleared only if it still points at this component.
  /// </summary>
  void OnDestroy(){ OnDisable();foreach(var view in views)DestroyView(view);views.Clear();if(sky)Destroy(sky);if(sunMaterial)Destroy(sunMaterial);if(requested&&shaderHandle.IsValid())Addressables.Release(shaderHandle); if(instance==this)instance=null; }
 }
}
