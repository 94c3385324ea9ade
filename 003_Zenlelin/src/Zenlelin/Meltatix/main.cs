/*
 * Creates three impact effect prefabs (flesh, armor, terrain) and spawns one on the server when a
 * Meltatix body's sword swing deals non-proc damage, or when Emit is called directly. Build must
 * run first, since Emit returns early until the prefabs exist; Dispose unhooks the damage handler.
 * Each spawned effect's MeltatixImpactVisual picks its sound pitch by Kind and can attach a
 * short-lived embedded pilum.
 */
using System;
using BepInEx;
using R2API;
using R2API.ContentManagement;
using RoR2;
using UnityEngine;
using Zenlelin.Pantheon;
namespace Zenlelin.Meltatix
{
    internal static class MeltatixImpactFeedback
    {
        private static GameObject flesh,armor,terrain; private static bool observing;
        internal static void Build()
        {
            // A set flesh prefab means Build already ran, so returning here also keeps the handler
            // from being subscribed twice.
            if (flesh) return;
            flesh=Create(0,"Flesh");armor=Create(1,"Armor");terrain=Create(2,"Terrain");
            GlobalEventManager.onServerDamageDealt+=SwordDamage;observing=true;}
        internal static void Dispose(){if(observing)GlobalEventManager.onServerDamageDealt-=SwordDamage;observing=false;}
        /// <summary>
        /// Skips damage with any proc chain bits or zero proc coefficient, and anything dealt while
        /// no state machine is in SwordSwing.
        /// </summary>
        private static void SwordDamage(DamageReport report){if(report==null||!report.attackerBody||!report.victimBody||report.damageInfo.procChainMask.mask!=0u||report.damageInfo.procCoefficient<=0f)return;if(report.attackerBody.baseNameToken!="ZENLELIN_MELTATIX_NAME")return;EntityStateMachine[] machines=report.attackerBody.GetComponents<EntityStateMachine>();bool swinging=false;for(int i=0;i<machines.Length;i++)if(machines[i].state is SwordSwing)swinging=true;if(!swinging)return;HurtBox core=report.victimBody.mainHurtBox;Emit(report.damageInfo.position,report.victimBody.corePosition-report.attackerBody.corePosition,core?core.GetComponent<Collider>():null,false);}
        /// <summary>
        /// The terrain kind (2) lives 1.15 s and the others 0.3 s; the source object is destroyed
        /// after cloning so only the registered prefab remains.
        /// </summary>
        private static GameObject Create(int kind,string name){GameObject source=new GameObject("Meltatix"+name+"Impact");source.AddComponent<EffectComponent>().applyScale=false;source.AddComponent<VFXAttributes>();source.AddComponent<DestroyOnTimer>().duration=kind==2?1.15f:.3f;source.AddComponent<MeltatixImpactVisual>().Kind=kind;GameObject prefab=PrefabAPI.InstantiateClone(source,source.name+"Prefab",false);UnityEngine.Object.DestroyImmediate(source);ContentAddition.AddEffect(prefab);return prefab;}
        /// <summary>
        /// Armor of 15 or more picks the armor prefab, a collider with no body picks terrain, and
        /// scale carries embedSpear as 1 or 0. A near-zero direction falls back to forward.
        /// </summary>
        internal static void Emit(Vector3 point,Vector3 direction,Collider hit,bool embedSpear){if(!UnityEngine.Networking.NetworkServer.active||!flesh)return;HurtBox box=hit?hit.GetComponent<HurtBox>():null;CharacterBody body=box&&box.healthComponent?box.healthComponent.body:null;EffectManager.SpawnEffect(body?(body.armor>=15f?armor:flesh):terrain,new EffectData{origin=point,rotation=Quaternion.LookRotation(direction.sqrMagnitude>.001f?direction:Vector3.forward),scale=embedSpear?1:0},true);}
    }
    internal sealed class MeltatixImpactVisual:MonoBehaviour
    {
        /// <summary>
        /// The queue is static, so the cap on embedded pilums holds across all instances.
        /// </summary>
        public int Kind; private float age; private LineRenderer[] sparks; private GameObject embedded; private static readonly System.Collections.Generic.Queue<GameObject> Embedded=new System.Collections.Generic.Queue<GameObject>();
        /// <summary>
        /// At 24 queued pilums the oldest is destroyed before the new one is added.
        /// </summary>
        private void Start()
        {float effects=PresentationConfig.Effects;if(effects>0)LegacyNativeVisual.Add(transform,Kind==2?"charge":"impact",1,new Color(1,.82f,.55f),PresentationConfig.MotionScale<1);EffectComponent template=CombatContent.SwordHit?CombatContent.SwordHit.GetComponent<EffectComponent>():null;if(template&&!string.IsNullOrEmpty(template.soundName))Util.PlayAttackSpeedSound(template.soundName,gameObject,Kind==1?1.12f:Kind==0?.88f:.72f);EffectComponent effect=GetComponent<EffectComponent>();if(Kind==2&&effect&&effect.effectData.scale>.5f&&effects>0){while(Embedded.Count>=24){GameObject old=Embedded.Dequeue();if(old)Destroy(old);}embedded=new GameObject("MeltatixBriefEmbeddedPilum");embedded.transform.SetParent(transform,false);embedded.transform.localPosition=Vector3.back*1.31f;embedded.AddComponent<MeltatixJavelinVisual>();Embedded.Enqueue(embedded);}}
        /// <summary>
        /// After 0.85 s the pilum shrinks: at age 0.975 the scale is (1.1 − 0.975) / 0.25 = 0.5,
        /// reaching 0 at 1.1 s, just before the 1.15 s timer removes the terrain effect.
        /// </summary>
        private void Update(){age+=Time.deltaTime;if(sparks!=null)for(int i=0;i<sparks.Length;i++){Color color=sparks[i].startColor;color.a=Mathf.Max(0,color.a-Time.deltaTime*4);sparks[i].startColor=sparks[i].endColor=color;}if(embedded&&age>.85f)embedded.transform.localScale=Vector3.one*Mathf.Clamp01((1.1f-age)/.25f);}
    }
}
