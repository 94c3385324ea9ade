/*
 * Builds and registers the combat content (six buffs, the skill entity states and a stat hook) and
 * provides the shared helpers that skills use to choose targets, deal damage and move enemies.
 * Build must run before the buff fields or Stats are used, and Dispose removes the stat hook
 * again. Damage flows from Target or Area into Hit, which runs only on the server. Hit measures
 * what was actually removed, then reports the hit to the owner's PantheonCombatController, to
 * CombatEvents and to the game's global on-hit handlers. Pull and Clearance move characters with
 * KinematicCharacterController motors without pushing them into steep walls.
 */
using KinematicCharacterController;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Zenlelin.Pantheon
{
    public static class Combat
    {
        /// <summary>
        /// These fields are null until Build assigns them.
        /// </summary>
        public static BuffDef Acid, Mark, Memory, Rhythm, Empowered, Guard;

        public static void Build()
        {
            FeedbackAudio.EnsureManifest();
            // Each skill's state type is registered with the content system so the game can create
            // that state.
            foreach (var s in KitCatalog.Skills) ContentAddition.AddEntityState(s.StateType, out _);
            Acid=Buff("Acid",false,true,new Color(.5f,.85f,.15f));
            Mark=Buff("SoulMark",false,true,new Color(.5f,.3f,.85f));
            Memory=Buff("Memory",true,false,new Color(.65f,.45f,1));
            Rhythm=Buff("Rhythm",true,false,new Color(.9f,.65f,.15f));
            Empowered=Buff("Empowered",false,false,new Color(1,.8f,.35f));
            Guard=Buff("Guard",false,false,new Color(.75f,.85f,1));
            // The hook is added only after all six buffs exist, because Stats reads them.
            RecalculateStatsAPI.GetStatCoefficients+=Stats;
        }

        /// <summary>
        /// Hit looks for this component on the attacker, so a body that was never attached skips
        /// AcceptHit and FeedbackImpact.
        /// </summary>
        public static void Attach(GameObject prefab,HeroId hero)
        {
            prefab.AddComponent<PantheonCombatController>().Hero=hero;
        }

        public static void Dispose()
        {
            RecalculateStatsAPI.GetStatCoefficients-=Stats;
        }

        static BuffDef Buff(string key,bool stack,bool bad,Color color)
        {
            var d=ScriptableObject.CreateInstance<BuffDef>();
            d.name="ZenlelinPantheon"+key;d.canStack=stack;d.isDebuff=bad;d.buffColor=color;
            // Empowered, and any key that matches none of the tests, falls through to the last
            // icon.
            d.iconSprite=Icons.Load(key=="Acid"?"tiamat-passive":key=="SoulMark"||key=="Memory"?"raven-queen-passive":key=="Rhythm"?"asteria-passive":key=="Guard"?"asteria-2-1":"zariel-passive");
            ContentAddition.AddBuffDef(d);return d;
        }

        static void Stats(CharacterBody body,RecalculateStatsAPI.StatHookEventArgs args)
        {
            if(body.HasBuff(Acid))args.armorAdd-=20;
            // Rhythm adds five percent attack speed per stack; for example, three stacks add 0.15.
            if(body.HasBuff(Rhythm))args.attackSpeedMultAdd+=.05f*body.GetBuffCount(Rhythm);
            if(body.HasBuff(Empowered)){args.attackSpeedMultAdd+=.4f;args.armorAdd+=40;}
            if(body.HasBuff(Guard))args.armorAdd+=200;
        }

        /// <summary>
        /// True only when both bodies and both team components exist, the victim is alive, the two
        /// are different bodies on different teams, and the victim is not on the Neutral team.
        /// </summary>
        public static bool Enemy(CharacterBody owner,HealthComponent health)
        {
            var b=health&&health.body?health.body:null;
            return owner&&b&&health.alive&&b!=owner&&b.teamComponent&&owner.teamComponent
                &&b.teamComponent.teamIndex!=owner.teamComponent.teamIndex&&b.teamComponent.teamIndex!=TeamIndex.Neutral;
        }

        /// <summary>
        /// True when no world geometry lies between the two points; triggers and characters do not
        /// block.
        /// </summary>
        public static bool Clear(Vector3 from,Vector3 to)
        {
            return !Physics.Linecast(from,to,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
        }

        public static Vector3 Aim(CharacterBody body)
        {
            var v=body.inputBank?body.inputBank.aimDirection:body.transform.forward;
            // A direction shorter than 0.1 units cannot be normalized reliably, so world forward
            // is used instead.
            return v.sqrMagnitude>.01f?v.normalized:Vector3.forward;
        }

        /// <summary>
        /// Candidates must be enemies that are not in skip, are within range, are in line of sight
        /// and lie inside the cone set by minDot (0.65 is about 49 degrees off the aim).
        /// </summary>
        public static HealthComponent Target(CharacterBody owner,Vector3 origin,Vector3 direction,float range,HashSet<HealthComponent> skip=null,float minDot=.65f)
        {
            HealthComponent best=null;float score=float.NegativeInfinity;
            foreach(var candidate in CharacterBody.readOnlyInstancesList)
            {
                var health=candidate&&candidate.healthComponent?candidate.healthComponent:null;
                if(!Enemy(owner,health)||skip!=null&&skip.Contains(health))continue;
                var offset=candidate.corePosition-origin;var distance=offset.magnitude;
                if(distance>range||!Clear(origin,candidate.corePosition))continue;
                // A candidate at the origin counts as dead ahead.
                var dot=distance>.01f?Vector3.Dot(direction,offset/distance):1;if(dot<minDot)continue;
                // The score favours alignment and breaks near-ties by distance: at 10 m with dot
                // 0.9 it is 0.88, which beats 50 m with dot 0.95 at 0.85.
                var value=dot-distance*.002f;if(value>score){score=value;best=health;}
            }
            return best;
        }

        /// <summary>
        /// A negative proc means the skill's own proc coefficient is used.
        /// </summary>
        public static bool Hit(CharacterBody owner,HealthComponent health,SkillSpec spec,float coefficient,Element element,Vector3 point,float proc=-1,bool passive=true,Vector3 force=default(Vector3))
        {
            if(!NetworkServer.active||!Enemy(owner,health))return false;
            // Health, shield and barrier are summed before and after the hit, so dealt is the
            // damage actually removed after armor and any other reductions.
            var before=health.health+health.shield+health.barrier;
            var damage=new DamageInfo{attacker=owner.gameObject,inflictor=owner.gameObject,damage=owner.damage*coefficient,crit=owner.RollCrit(),procCoefficient=proc<0?spec.Proc:proc,position=point,force=force,damageType=DamageType.Generic,dotIndex=DotController.DotIndex.None};
            health.TakeDamage(damage);
            var dealt=Mathf.Max(0,before-health.health-health.shield-health.barrier);
            // A hit that was rejected or removed nothing returns false and triggers no passive,
            // event or feedback.
            if(damage.rejected||dealt<=0)return false;
            var killed=!health.alive;
            var controller=owner.GetComponent<PantheonCombatController>();
            // When passive is false, the controller's hit passive is skipped, but feedback and
            // events still fire.
            if(controller&&passive)controller.AcceptHit(health,spec,element,killed);
            CombatEvents.OnHit(owner,health,spec.Id,dealt,killed);
            if(controller)controller.FeedbackImpact(spec,element,point);
            // Passing the hit to the global handlers lets the game's own on-hit effects run for
            // these custom hits.
            if(GlobalEventManager.instance){GlobalEventManager.instance.OnHitEnemy(damage,health.gameObject);GlobalEventManager.instance.OnHitAll(damage,health.gameObject);}
            return true;
        }

        public static List<HealthComponent> Area(CharacterBody owner,SkillSpec spec,Vector3 center,float radius,float coefficient,Element element,Vector3? forward=null,float dot=-1,float push=0)
        {
            var list=new List<HealthComponent>();
            if(!NetworkServer.active)return list;
            var seen=new HashSet<HealthComponent>();
            // Triggers are included so that hurtbox colliders are found.
            var hits=Physics.OverlapSphere(center,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
            foreach(var collider in hits)
            {
                var hurt=collider.GetComponent<HurtBox>();
                var health=hurt?hurt.healthComponent:null;
                // An enemy with several hurtboxes in the sphere is damaged only once, because the
                // set keeps just its first collider that passes the cone and line-of-sight tests.
                if(!Enemy(owner,health)||seen.Contains(health))continue;
                var point=collider.ClosestPoint(center);
                var delta=point-center;
                // The cone test applies only when forward is given; a dot of -1 accepts every
                // direction, and colliders at the very center always pass.
                if(forward.HasValue&&delta.sqrMagnitude>.01f&&Vector3.Dot(delta.normalized,forward.Value)<dot)continue;
                if(!Clear(center,point)||!seen.Add(health))continue;
                // Only bodies that Movable accepts are pushed, along the line from the center.
                var force=Movable(health.body)?delta.normalized*push:Vector3.zero;
                if(Hit(owner,health,spec,coefficient,element,point,force:force))list.Add(health);
            }
            // The list holds only enemies that Hit reports as damaged.
            return list;
        }

        public static bool Movable(CharacterBody body)
        {
            // Bosses, champions, players, bodies without an enabled motor and bodies immune to
            // physics forces are never moved.
            return body&&!body.isBoss&&!body.isChampion&&!body.isPlayerControlled&&body.characterMotor&&body.characterMotor.enabled
                &&!body.healthComponent.IsImmuneToPhysicsForces();
        }

        public static void Pull(CharacterBody owner,CharacterBody victim,Vector3 center,float speed)
        {
            // Movement is applied only where the server also has authority over the victim, and
            // only if nothing blocks its line to the center.
            if(!NetworkServer.active||!Movable(victim)||!Util.HasEffectiveAuthority(victim.gameObject)||!Clear(victim.corePosition,center))return;
            var motor=victim.characterMotor;
            var delta=center-victim.corePosition;
            // The step is one physics tick of travel, capped at the remaining distance; for
            // example, speed 20 with a 0.02 s tick gives 0.4.
            var step=Mathf.Min(delta.magnitude,speed*Time.fixedDeltaTime);
            if(step<=.01f)return;
            bool blocked;
            var clearance=Clearance(victim,delta.normalized,step+.08f,out blocked);
            // The probe adds 0.08 of margin, and that margin is taken off again so the victim
            // stops short of a steep wall.
            if(blocked)step=Mathf.Max(0,clearance-.08f);
            if(step>0)
            {
                motor.Motor.ForceUnground();
                // Speed falls off near the center: at 2 m with speed 20 the velocity is min(20,
                // 10) = 10. Ungrounding first keeps the motor from snapping the body back to the
                // floor.
                motor.velocity=delta.normalized*Mathf.Min(speed,delta.magnitude*5);
            }
        }

        /// <summary>
        /// Sweeps the body's capsule, or a 1×2×1 box when it has none, and returns the free
        /// distance. Walkable slopes do not count as blocking.
        /// </summary>
        public static float Clearance(CharacterBody body,Vector3 direction,float distance,out bool blocked)
        {
            blocked=false;
            var capsule=body.GetComponent<CapsuleCollider>();
            var bounds=capsule?capsule.bounds:new Bounds(body.corePosition,new Vector3(1,2,1));
            // The radius is 90 percent of the wider horizontal extent, with a minimum of 0.2; the
            // capsule is raised 0.08 so it does not touch the floor.
            var radius=Mathf.Max(.2f,Mathf.Max(bounds.extents.x,bounds.extents.z)*.9f);
            var start=new Vector3(bounds.center.x,bounds.min.y+radius+.08f,bounds.center.z);
            var end=new Vector3(bounds.center.x,Mathf.Max(start.y,bounds.max.y-radius),bounds.center.z);
            RaycastHit hit;
            if(!Physics.CapsuleCast(start,end,radius,direction,out hit,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return distance;
            var motor=body.characterMotor;
            var cos=Mathf.Cos((motor&&motor.Motor?motor.Motor.MaxStableSlopeAngle:70)*Mathf.Deg2Rad);
            // With the default 70° limit, cos is about 0.34. A vertical wall (dot 0) blocks, while
            // a 30° ramp (dot about 0.87) does not.
            blocked=Vector3.Dot(hit.normal,Vector3.up)<cos;
            return blocked?hit.distance:distance;
        }

        public static bool GroundAhead(CharacterBody body,Vector3 delta)
        {
            // The ray starts 0.8 above the shifted foot position and reaches 2.5, so it finds
            // ground up to 1.7 below the feet.
            var start=body.footPosition+delta+Vector3.up*.8f;
            return Physics.Raycast(start,Vector3.down,2.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
        }

        public static Vector3 AimPoint(CharacterBody owner,float range)
        {
            var direction=Aim(owner);RaycastHit hit;
            if(!Physics.Raycast(owner.aimOrigin,direction,out hit,range,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return owner.aimOrigin+direction*range;
            // The hit point is moved 0.05 off the surface along its normal.
            return hit.point+hit.normal*.05f;
        }

        public static Vector3 GroundPoint(Vector3 point)
        {
            RaycastHit hit;
            // The ray starts 2 units up and reaches 30, so it finds ground up to 28 below the
            // point. The result is lifted 0.15, and if nothing is hit the point is returned
            // unchanged.
            return Physics.Raycast(point+Vector3.up*2,Vector3.down,out hit,30,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?hit.point+Vector3.up*.15f:point;
        }

        public static Element Chromatic(int index)
        {
            // The elements repeat every five indices, and negative indices mirror positive ones: 7
            // gives Poison, and -1 gives Lightning.
            return new[]{Element.Fire,Element.Lightning,Element.Poison,Element.Acid,Element.Cold}[Math.Abs(index)%5];
        }
    }
}
