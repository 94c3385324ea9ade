/*
 * Builds a banner from primitives with HGStandard materials, then adds a ground ring of Radius
 * and, when Effects is above zero, a native visual. Each frame the cloth sways and the ring fades
 * over the last .7 s of Lifetime; OnDestroy frees both materials.
 */
using RoR2;
using Object=UnityEngine.Object;
using UnityEngine;

namespace Zenlelin.Meltatix{
 public sealed class MeltatixStandardVisual:MonoBehaviour{
  public float Radius=8,Lifetime=8;
  float age;LineRenderer ring;Transform flag;Material brass,cloth;
  void Start(){
   var standard=Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
   brass=new Material(standard);brass.SetColor("_Color",new Color(.75f,.53f,.22f));
   cloth=new Material(standard);cloth.SetColor("_Color",new Color(.85f,.8f,.66f));
   Part("StandardPole",PrimitiveType.Cylinder,Vector3.up*1.1f,new Vector3(.045f,1.1f,.045f),brass);
   flag=Part("IvoryStandardCloth",PrimitiveType.Cube,new Vector3(.38f,1.8f,0),new Vector3(.75f,.5f,.025f),cloth).transform;
   Part("BrassStandardCrest",PrimitiveType.Sphere,new Vector3(0,2.25f,0),Vector3.one*.12f,brass);
   // The last argument is true only when MotionScale is below 1.
   if(PresentationConfig.Effects>0)Pantheon.LegacyNativeVisual.Add(transform,"standard",Radius,new Color(1,.85f,.55f),PresentationConfig.MotionScale<1);
   ring=PresentationFeedback.Line(gameObject,"ResolveArea",65,.018f,new Color(.9f,.73f,.4f,.08f*PresentationConfig.Effects));
   ring.transform.localPosition=Vector3.up*.04f;PresentationFeedback.Circle(ring,Radius,false);
  }
  GameObject Part(string name,PrimitiveType type,Vector3 position,Vector3 scale,Material material){
   // The collider is removed at once, and parenting with worldPositionStays false makes the
   // position and scale local to the banner.
   var part=GameObject.CreatePrimitive(type);part.name=name;Object.DestroyImmediate(part.GetComponent<Collider>());part.transform.SetParent(transform,false);part.transform.localPosition=position;part.transform.localScale=scale;part.GetComponent<Renderer>().sharedMaterial=material;return part;
  }
  void Update(){
   age+=Time.deltaTime;
   if(flag)flag.localRotation=Quaternion.Euler(0,Mathf.Sin(age*3)*3*PresentationConfig.MotionScale,0);
   // With Lifetime 8, age 7.65 gives (8-7.65)/.7 = .5 and halves the alpha; before 7.3 the alpha
   // stays full.
   if(ring){var color=new Color(.9f,.73f,.4f,.08f*PresentationConfig.Effects*Mathf.Clamp01((Lifetime-age)/.7f));ring.startColor=ring.endColor=color;}
  }
  void OnDestroy(){if(brass)Object.Destroy(brass);if(cloth)Object.Destroy(cloth);}
 }
}
