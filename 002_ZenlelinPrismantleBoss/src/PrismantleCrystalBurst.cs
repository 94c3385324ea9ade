/*
 * Makes short-lived crystal shard bursts from one shared mesh and material that Preload builds
 * once. Spawn returns null until Preload has run. Each burst is a particle system that is
 * destroyed 1.2 s after Spawn and is kept in a static set until then. PrismantleBurstLifetime
 * drops it from that set on destroy, and Release clears all bursts and the shared assets. For
 * attack id 1, PrismantleClawWave takes over emission to place shards on the ground in a sweeping
 * fan.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace Zenlelin.PrismantleBoss
{
    internal static class PrismantleCrystalBurst
    {
        private static Mesh shard; private static Material material; private static readonly HashSet<GameObject> Instances=new HashSet<GameObject>();
        /// <summary>
        /// Entries whose objects Unity has already destroyed are pruned before counting, so the
        /// count holds only live bursts.
        /// </summary>
        internal static int ActiveInstanceCount { get { Instances.RemoveWhere(instance=>!instance); return Instances.Count; } }
        internal static void Forget(GameObject instance) { Instances.Remove(instance); }
        internal static void Preload()
        {
            // Returns at once if both assets exist. Otherwise any half-built state is released
            // first, and nothing is built when the shader cannot be found.
            if(shard&&material)return; Release(); var shader=Shader.Find("Hopoo Games/Deferred/Standard"); if(!shader){Debug.LogWarning("Prismantle shard shader unavailable");return;}
            // Each property is set only if the shader has it, so a shader without emission still
            // yields a plain tinted material.
            material=new Material(shader){name="Prismantle burst crystal"}; if(material.HasProperty("_MainTex"))material.SetTexture("_MainTex",Texture2D.whiteTexture); if(material.HasProperty("_Color"))material.SetColor("_Color",new Color(.65f,.3f,.95f)); if(material.HasProperty("_EmTex"))material.SetTexture("_EmTex",Texture2D.whiteTexture); if(material.HasProperty("_EmColor"))material.SetColor("_EmColor",new Color(.42f,.12f,.75f)); if(material.HasProperty("_EmPower"))material.SetFloat("_EmPower",.8f);
            // The shard is a five-sided bipyramid: a pentagon of radius 0.25 in the XY plane with
            // apexes 0.8 forward and 0.35 back, which gives 10 triangles. Its 30 vertices are not
            // shared, so RecalculateNormals gives flat faces.
            var v=new List<Vector3>(); for(int range=0;range<5;range++){float a=range*Mathf.PI*2/5,b=(range+1)*Mathf.PI*2/5; var one=new Vector3(Mathf.Cos(a)*.25f,Mathf.Sin(a)*.25f,0); var two=new Vector3(Mathf.Cos(b)*.25f,Mathf.Sin(b)*.25f,0); Face(v,one,two,Vector3.forward*.8f); Face(v,two,one,Vector3.back*.35f);} shard=new Mesh{name="Prismantle burst shard"}; shard.SetVertices(v); int[] indices=new int[v.Count]; for(int index=0;index<indices.Length;index++)indices[index]=index; shard.SetTriangles(indices,0); shard.RecalculateNormals(); shard.RecalculateBounds();
        }
        /// <summary>
        /// If the face normal points toward the shard's axis, b and c are swapped, so every face
        /// winds outward.
        /// </summary>
        private static void Face(List<Vector3> v,Vector3 a,Vector3 b,Vector3 c){Vector3 center=(a+b+c)/3,radial=new Vector3(center.x,center.y,0); if(Vector3.Dot(Vector3.Cross(b-a,c-a),radial)<0){var temp=b;b=c;c=temp;}v.Add(a);v.Add(b);v.Add(c);}
        internal static void Release(){foreach(var instance in Instances){if(instance){instance.SetActive(false);Object.Destroy(instance);}}Instances.Clear(); if(shard)Object.Destroy(shard);if(material)Object.Destroy(material);shard=null;material=null;}
        internal static GameObject Spawn(int attackId,Vector3 position,Vector3 direction,bool reduced)
        {
            if(!shard||!material)return null; var forward=direction.sqrMagnitude>.001f?direction.normalized:Vector3.forward;
            // The root stays inactive while it is being set up. Id 2 faces up and other ids face
            // the given direction, which falls back to world forward when it is near zero.
            var root=new GameObject("PrismantleCrystalBurst"); root.SetActive(false); Instances.Add(root); root.AddComponent<PrismantleBurstLifetime>(); Object.Destroy(root,1.2f); root.transform.position=position; root.transform.rotation=Quaternion.LookRotation(attackId==2?Vector3.up:forward);
            // Id 0 gives small, fast-fading shards. Ids 1 and 2 are larger and last 0.8 s. reduced
            // limits the system to 8 particles instead of 24.
            var system=root.AddComponent<ParticleSystem>(); var main=system.main; main.playOnAwake=false; main.loop=false; main.duration=.08f; main.startLifetime=attackId==0?.45f:.8f; main.startSpeed=attackId==0?6:attackId==1?10:7; main.startSize=attackId==0?.55f:.9f; main.startRotation3D=true; main.startRotationX=new ParticleSystem.MinMaxCurve(0,6.28f); main.startRotationY=new ParticleSystem.MinMaxCurve(0,6.28f); main.startRotationZ=new ParticleSystem.MinMaxCurve(0,6.28f); main.simulationSpace=ParticleSystemSimulationSpace.World; main.gravityModifier=.7f; main.maxParticles=reduced?8:24;
            // Emission is disabled, so particles come only from explicit Emit calls. The cone
            // widens from 15° for id 0 to 38° for id 1 and 65° for other ids.
            var emission=system.emission; emission.enabled=false; var shape=system.shape; shape.enabled=true; shape.shapeType=ParticleSystemShapeType.Cone; shape.angle=attackId==0?15:attackId==1?38:65; shape.radius=attackId==0?.2f:attackId==1?.75f:1.3f; var collision=system.collision; collision.enabled=false; var trigger=system.trigger; trigger.enabled=false;
            var renderer=root.GetComponent<ParticleSystemRenderer>(); renderer.renderMode=ParticleSystemRenderMode.Mesh; renderer.mesh=shard; renderer.sharedMaterial=material; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false; root.SetActive(true); system.Play();
            // For the claw, the cone is dropped and particles are placed directly. Its limit
            // covers a full wave: 13 steps × 3 lanes = 39 of 48, or 9 × 3 = 27 of 32 when reduced.
            if(attackId==1){shape.enabled=false;main.startLifetime=.34f;main.startSpeed=0;main.gravityModifier=0;main.maxParticles=reduced?32:48;root.AddComponent<PrismantleClawWave>().Initialize(system,position,Vector3.ProjectOnPlane(forward,Vector3.up).normalized,reduced);}
            else system.Emit(attackId==0?3:reduced?8:24); return root;
        }
    }
    internal sealed class PrismantleBurstLifetime : MonoBehaviour { private void OnDestroy(){PrismantleCrystalBurst.Forget(gameObject);} }
    internal sealed class PrismantleClawWave : MonoBehaviour
    {
        private ParticleSystem particles; private Vector3 origin,forward; private float started; private int next; private bool reduced;
        /// <summary>
        /// Step 0 is emitted right away, so Update starts from step 1.
        /// </summary>
        internal void Initialize(ParticleSystem system,Vector3 position,Vector3 direction,bool low){particles=system;origin=position;forward=direction.sqrMagnitude>.001f?direction:Vector3.forward;reduced=low;started=Time.time;EmitStep(0);next=1;}
        private void Update()
        {
            // Steps are spread over 0.3 s. With 12 steps and 0.1 s elapsed, target = floor(0.1/0.3
            // × 12) = 4, so steps 1 to 4 are emitted and any steps missed between frames are
            // caught up. The component turns itself off once the last step is done.
            if(!particles){Destroy(gameObject);return;} int steps=reduced?8:12,target=Mathf.Min(steps,Mathf.FloorToInt((Time.time-started)/.3f*steps)); while(next<=target){EmitStep(next);next++;} if(next>steps)enabled=false;
        }
        private void EmitStep(int step)
        {
            // The fan sweeps from -50° to +50°. For example, step 6 of 12 points straight along
            // forward.
            int steps=reduced?8:12; float sweep=Mathf.Lerp(-50,50,step/(float)steps); Vector3 f=Quaternion.AngleAxis(sweep,Vector3.up)*forward;
            // Lanes sit at 4, 7 and 9.7 m. A shard appears only if a ray 0.6 m above the ground
            // from the origin reaches the point without hitting world geometry, and a ray downward
            // from 2 m above the point finds ground within 5 m. The shard is placed 0.15 m above
            // that hit.
            for(int lane=0;lane<3;lane++){float distance=lane==1?7:lane==2?9.7f:4;Vector3 p=origin+f*distance;if(!Physics.Linecast(origin+Vector3.up*.6f,p+Vector3.up*.6f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&Physics.Raycast(p+Vector3.up*2,Vector3.down,out var hit,5,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))particles.Emit(new ParticleSystem.EmitParams{position=hit.point+Vector3.up*.15f,velocity=Vector3.up*.9f,startSize=lane==2?.65f:.45f,startLifetime=.34f,rotation3D=new Vector3(0,-sweep,0)},1);}
        }
    }
}
