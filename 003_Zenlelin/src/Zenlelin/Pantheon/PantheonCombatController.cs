/*
 * Drives a character's custom combat on the server and mirrors its visuals to every machine.
 * BeginCast counts a cast and bumps a per-skill generation, so FeedbackImpact plays an impact
 * sound only for the first impact of each cast. Fire dispatches on the skill's mode: instant modes
 * deal damage at once, while volleys, projectiles, pulls, zones and meteors become AttackJob
 * entries that FixedUpdate advances until Tick reports them done. AcceptHit applies hero passives
 * and elemental afflictions. Server code appends VisualRecord entries through Emit,
 * OnSerialize/OnDeserialize copy the list to clients, and LateUpdate on every instance turns
 * records into CombatVisual objects.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon {
    public sealed class PantheonCombatController:NetworkBehaviour {
        public HeroId Hero;
        /// <summary>
        /// Counters and stacks below are replicated by OnSerialize, so server changes are followed
        /// by SetDirtyBit.
        /// </summary>
        public int Casts,Hits,DirectKills,Memories;
        /// <summary>
        /// Advanced by ElementFor each time a chromatic element is picked, so successive casts
        /// cycle through Combat.Chromatic.
        /// </summary>
        public int ElementIndex;
        public int RhythmStacks;
        public int StormHits,SwordHits;
        /// <summary>
        /// Fixed-time moment at which FixedUpdate drops the Rhythm stacks, unless the body is
        /// Empowered.
        /// </summary>
        public float RhythmUntil;
        /// <summary>
        /// Time.time gate shared by all skills: non-first impact visuals are limited to one per
        /// 0.06 s.
        /// </summary>
        float nextImpactVisual;
        /// <summary>
        /// Per skill id, incremented on each cast; feedbackPlayed stores the generation whose first
        /// impact already sounded.
        /// </summary>
        readonly Dictionary<int,int> feedbackGeneration=new Dictionary<int,int>();
        readonly Dictionary<int,int> feedbackPlayed=new Dictionary<int,int>();
        RoR2.CharacterBody body;
        /// <summary>
        /// Per-target fixed time before which no new elemental affliction is applied; pruned only
        /// once it holds more than 128 entries.
        /// </summary>
        readonly Dictionary<RoR2.HealthComponent,float> afflictionReady=new Dictionary<RoR2.HealthComponent,float>();
        /// <summary>
        /// Expiry time of a RavenQueen mark; a kill on a marked target grants a Memory.
        /// </summary>
        readonly Dictionary<RoR2.HealthComponent,float> marked=new Dictionary<RoR2.HealthComponent,float>();
        readonly List<AttackJob> jobs=new List<AttackJob>();
        /// <summary>
        /// Capped at 64 entries by Emit and UpdateRavenFlight, which drop the oldest.
        /// </summary>
        readonly List<VisualRecord> records=new List<VisualRecord>();
        /// <summary>
        /// Local objects keyed by record Id; never serialized, so each machine builds its own.
        /// </summary>
        readonly Dictionary<int,CombatVisual> visuals=new Dictionary<int,CombatVisual>();
        /// <summary>
        /// Single id counter shared by Emit and raven flight records, so ids never collide within
        /// one server instance.
        /// </summary>
        int nextVisual;
        public int PendingAttacks=>jobs.Count;
        public int ActiveVisuals=>visuals.Count;
        /// <summary>
        /// Kinds 6 and 7 are the cast and impact feedback records written by BeginCast and
        /// FeedbackImpact, so they are excluded here.
        /// </summary>
        public int ActiveReleasedVisuals=>visuals.Values.Count(v=>v&&v.Kind!=6&&v.Kind!=7);
        internal IEnumerable<CombatVisual> OwnedVisuals=>visuals.Values.Where(v=>v);
        void Awake(){body=GetComponent<RoR2.CharacterBody>();}
        public Element ElementFor(SkillSpec skill){
            // Post-increment: the first chromatic pick uses ElementIndex 0, then the index moves
            // on. Only Tiamat, and only for the listed id remainders or while Empowered, takes
            // this path.
            if(Hero==HeroId.Tiamat&&(skill.Id%12<2||skill.Id%12==9||skill.Id%12==10||body.HasBuff(Combat.Empowered)))return Combat.Chromatic(ElementIndex++);
            return skill.Element;
        }
        public float BeginCast(SkillSpec skill,Element? presentationElement=null){
            // On clients BeginCast has no side effects and returns a neutral multiplier of 1.
            if(!NetworkServer.active)return 1f;
            Casts++;
            CombatEvents.OnCast(body,skill.Id);
            float cast=1f;
            // A new generation makes the next FeedbackImpact for this skill count as the first
            // one.
            feedbackGeneration.TryGetValue(skill.Id,out var generation);feedbackGeneration[skill.Id]=generation+1;
            // Zone, Meteor and Empower use a fixed 0.65 s; slot 2 ignores attack speed, and other
            // slots divide by it, floored at 0.1. Example: Duration 0.5 at attackSpeed 2 gives
            // 0.25, and 0.25×0.3=0.075 is clamped up to 0.12 s.
            var presentationDuration=(skill.Mode==ActionMode.Zone||skill.Mode==ActionMode.Meteor||skill.Mode==ActionMode.Empower?0.65f:skill.Duration)/(skill.Slot==2?1f:Mathf.Max(0.1f,body.attackSpeed));
            Emit(6,body.footPosition,body.footPosition,0.7f,presentationElement??skill.Element,Mathf.Clamp(presentationDuration*0.3f,0.12f,1f),true,skill.Id,FeedbackAudio.CastEvent(Hero,presentationElement??skill.Element,skill.Slot),"cast");
            // Spends every Memory: 4 Memories return 1.2, and the count and buff both go back to
            // zero.
            if(Hero==HeroId.RavenQueen&&skill.Slot==3){cast+=Memories*0.05f;Memories=0;body.SetBuffCount(Combat.Memory.buffIndex,0);SetDirtyBit(1u);}
            return cast;
        }
        internal void FeedbackImpact(SkillSpec skill,Element element,Vector3 point){
            if(!NetworkServer.active)return;
            feedbackGeneration.TryGetValue(skill.Id,out var generation);
            // A hit counts as first when this skill has no played entry yet or its stored
            // generation is older than the current cast.
            bool first=!feedbackPlayed.TryGetValue(skill.Id,out var played)||played!=generation;
            if(first)feedbackPlayed[skill.Id]=generation;
            // Only repeat impacts are throttled; the first impact of a cast always emits.
            if(!first&&Time.time<nextImpactVisual)return;
            nextImpactVisual=Time.time+0.06f;
            // Sound is attached only to the first impact; slot 3 gets a doubled radius.
            Emit(7,point,point,skill.Slot==3?1.3f:0.65f,element,0.4f,false,skill.Id,first?FeedbackAudio.ImpactEvent(Hero,element,skill.Slot==3):null,"impact");
        }
        internal void AcceptHit(HealthComponent health,SkillSpec skill,Element element,bool killed){
            Hits++; if(killed)DirectKills++;
            // Prefix increment means the 5th, 10th, ... slot-0 hit heals 3% of max health.
            if(Hero==HeroId.Ares&&skill.Slot==0&&++SwordHits%5==0)body.healthComponent.Heal(body.maxHealth*0.03f,default,false);
            // Each slot-0 hit adds one stack up to 5 (Empowered sets 5 at once) and pushes expiry
            // 4 s past now.
            if(Hero==HeroId.Asteria&&skill.Slot==0){RhythmStacks=body.HasBuff(Combat.Empowered)?5:Mathf.Min(5,RhythmStacks+1);RhythmUntil=Time.fixedTime+4f;body.SetBuffCount(Combat.Rhythm.buffIndex,RhythmStacks);}
            // The mark is refreshed for 6 s on every hit. Because it is written just above, a
            // killing hit always grants a Memory, capped at 8, and then removes the mark.
            if(Hero==HeroId.RavenQueen){marked[health]=Time.fixedTime+6f;if(health.alive)health.body.AddTimedBuff(Combat.Mark,6f);if(killed&&marked.ContainsKey(health)){Memories=Mathf.Min(8,Memories+1);body.SetBuffCount(Combat.Memory.buffIndex,Memories);marked.Remove(health);}}
            // Every fifth hit of any slot looks for one more target within 15 of the victim, with
            // the victim excluded through the set, hits it for 1.2 as lightning and draws an arc
            // between the two.
            if(Hero==HeroId.Zues&&++StormHits%5==0){var set=new HashSet<HealthComponent>{health};var secondary=Combat.Target(body,health.body.corePosition,Vector3.forward,15f,set,-1f);if(secondary){Combat.Hit(body,secondary,skill,1.2f,Element.Lightning,secondary.body.corePosition,0f,false,default);Emit(0,health.body.corePosition,secondary.body.corePosition,0.08f,Element.Lightning,0.22f,false,skill.Id,null,"impact");}}
            // Changes only the local element, after the passives above, so only the affliction
            // below sees Fire.
            if(body.HasBuff(Combat.Empowered)&&Hero==HeroId.Ares)element=Element.Fire;
            // Afflictions apply only to surviving targets, at most once per 0.75 s per target.
            if(!killed&&(!afflictionReady.TryGetValue(health,out var ready)||Time.fixedTime>=ready)){
                afflictionReady[health]=Time.fixedTime+0.75f;
                if(element==Element.Acid)health.body.AddTimedBuff(Combat.Acid,4f);
                else if(element==Element.Cold)health.body.AddTimedBuff(RoR2.RoR2Content.Buffs.Slow50,2f);
                else if(element==Element.Fire||element==Element.Poison||element==Element.Void){
                    // Void maps to Fracture for 3 s at 0.2; Poison maps to Blight and Fire to
                    // Burn, both for 2 s at 0.4.
                    var inflict=new InflictDotInfo{attackerObject=gameObject,victimObject=health.gameObject,dotIndex=element==Element.Void?DotController.DotIndex.Fracture:element==Element.Poison?DotController.DotIndex.Blight:DotController.DotIndex.Burn,duration=element==Element.Void?3:2,damageMultiplier=element==Element.Void?0.2f:0.4f,hitHurtBox=health.body.mainHurtBox};
                    DotController.InflictDot(ref inflict);
                } else if(element==Element.Lightning&&Hero==HeroId.Tiamat){var set=new HashSet<HealthComponent>{health};var secondary=Combat.Target(body,health.body.corePosition,Vector3.forward,10f,set,-1f);if(secondary){Combat.Hit(body,secondary,skill,0.6f,element,secondary.body.corePosition,0f,false,default);Emit(0,health.body.corePosition,secondary.body.corePosition,0.06f,element,0.2f,false,skill.Id,null,"impact");}}
            }
            // Replicates the updated hit counters and stacks.
            SetDirtyBit(1u);
        }
        public void Fire(SkillSpec skill,Element element,float power,Vector3 direction){
            // Server only, and nothing fires from a dead or missing body.
            if(!NetworkServer.active||!body||!body.healthComponent.alive)return;
            // The first target along the aim becomes the seek or chain target; without one, point
            // falls back to Combat.AimPoint.
            var first=Combat.Target(body,body.aimOrigin,direction,skill.Range,null,0.65f);
            var point=first?first.body.corePosition:Combat.AimPoint(body,skill.Range);
            switch(skill.Mode){
                case ActionMode.Slash:Combat.Area(body,skill,body.corePosition,skill.Radius,skill.Damage*power,element,skill.Id==50?(Vector3?)null:direction,skill.Id==0?0.15f:-0.15f,160f);Emit(1,body.corePosition,body.corePosition,skill.Radius,element,0.22f,false,skill.Id,null,"impact");break;
                // WaveSlash deals the melee area and also launches a projectile aimed at the first
                // target.
                case ActionMode.WaveSlash:Combat.Area(body,skill,body.corePosition,skill.Radius,skill.Damage*power,element,direction,0f,160f);Emit(1,body.corePosition,body.corePosition,skill.Radius,element,0.22f,false,skill.Id,null,"impact");Projectile(skill,element,power,direction,first);break;
                // A bolt homes only when the skill has Seek.
                case ActionMode.Bolt:Projectile(skill,element,power,direction,skill.Seek?first:null);break;
                // Next is now, so the first shot leaves on the next FixedUpdate; the job is
                // dropped after 3 s even with shots remaining.
                case ActionMode.Volley:jobs.Add(new AttackJob{Skill=skill,Mode=ActionMode.Volley,Element=element,Next=Time.fixedTime,Until=Time.fixedTime+3f,Remaining=skill.Count,Direction=direction,Target=skill.Seek?first:null,Power=power});break;
                case ActionMode.Pierce:Beam(skill,element,power,direction);break;
                case ActionMode.Chain:Chain(skill,element,power,first);break;
                case ActionMode.Cone:Combat.Area(body,skill,body.corePosition,skill.Radius,skill.Damage*power,element,direction,0.6f,600f);Emit(0,body.aimOrigin,body.aimOrigin+direction*skill.Radius,skill.Radius*0.2f,element,0.35f,false,skill.Id,null,"impact");break;
                // The pull job is queued only when the opening hit succeeds; the line visual is
                // emitted either way.
                case ActionMode.Pull:if(first&&Combat.Hit(body,first,skill,skill.Damage*power,element,first.body.corePosition,-1f,true,default))jobs.Add(new AttackJob{Skill=skill,Mode=ActionMode.Pull,Element=element,Target=first,Next=Time.fixedTime+0.45f,Until=Time.fixedTime+0.6f,Power=power});Emit(4,body.corePosition,point,0.05f,element,0.5f,false,skill.Id,null,"impact");break;
                // Follow zones sit at the caster's feet; other zones snap to ground. The first
                // pulse comes one Interval after the cast.
                case ActionMode.Zone:point=skill.Follow?body.footPosition+Vector3.up*0.15f:Combat.GroundPoint(point);jobs.Add(new AttackJob{Skill=skill,Mode=ActionMode.Zone,Element=element,Point=point,Next=Time.fixedTime+skill.Interval,Until=Time.fixedTime+skill.Duration,Remaining=skill.Count,Power=power});Emit(1,point,point,skill.Radius,element,skill.Duration,skill.Follow,skill.Id,null,"impact");break;
                case ActionMode.Meteor:
                    point=Combat.GroundPoint(point);
                    // Strike 0 lands at the centre; the others sit at 0.75×radius on 137.5° steps.
                    // Delays grow by 0.32 s, so Count 3 lands at 1.4, 1.72 and 2.04 s, each with a
                    // ground marker and a visual falling from 24 units up.
                    for(int i=0;i<skill.Count;i++){var spot=point+(i==0?Vector3.zero:Quaternion.AngleAxis(i*137.5f,Vector3.up)*Vector3.forward*skill.Radius*0.75f);float delay=1.4f+i*0.32f;jobs.Add(new AttackJob{Skill=skill,Mode=ActionMode.Meteor,Element=element,Point=spot,Next=Time.fixedTime+delay,Until=Time.fixedTime+delay+0.1f,Power=power});Emit(1,spot,spot,skill.Radius,element,delay,false,skill.Id,null,"impact");Emit(3,spot+Vector3.up*24f,spot,Mathf.Min(2.8f,skill.Radius*0.2f),element,delay,false,skill.Id,null,"impact");}
                    break;
                // Empowered lasts 8 s, and its visual follows the body for the same time.
                case ActionMode.Empower:body.AddTimedBuff(Combat.Empowered,8f);Emit(1,body.footPosition+Vector3.up*0.2f,body.footPosition,2f,element,8f,true,skill.Id,null,"impact");break;
            }
        }
        /// <summary>
        /// Lifetime is at least 2 s; range 60 at speed 40 gives 60/40+1=2.5 s. The bolt starts at
        /// aimOrigin and moves on the next tick.
        /// </summary>
        void Projectile(SkillSpec skill,Element element,float power,Vector3 direction,HealthComponent target){jobs.Add(new AttackJob{Skill=skill,Mode=ActionMode.Bolt,Element=element,Position=body.aimOrigin,Direction=direction,Target=target,Next=Time.fixedTime,Until=Time.fixedTime+Mathf.Max(2f,skill.Range/skill.Speed+1f),Power=power});}
        void Beam(SkillSpec spec,Element element,float power,Vector3 direction){
            var origin=body.aimOrigin;
            // The beam stops at the first world surface, or at full range if nothing is hit.
            var range=Physics.Raycast(origin,direction,out var wall,spec.Range,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?wall.distance:spec.Range;
            var hit=new HashSet<HealthComponent>();
            // Sorted by distance so nearer targets are hit first; the sweep radius is capped at
            // 1.2.
            foreach(var cast in Physics.SphereCastAll(origin,Mathf.Min(1.2f,spec.Radius),direction,range,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance)){
                // Skips non-enemies, extra hurtboxes of a target already hit, and points that fail
                // Combat.Clear.
                var health=cast.collider.GetComponent<HurtBox>()?.healthComponent;if(!Combat.Enemy(body,health)||!hit.Add(health)||!Combat.Clear(origin,cast.point))continue;
                // Stops after Count distinct targets.
                Combat.Hit(body,health,spec,spec.Damage*power,element,cast.point,-1f);if(hit.Count>=spec.Count)break;
            }
            // Beam width depends on whether the skill's own element is the default value.
            Emit(0,origin,origin+direction*range,spec.Element==default(Element)?0.06f:0.12f,element,0.2f,false,spec.Id,null,"impact");
        }
        void Chain(SkillSpec spec,Element element,float power,HealthComponent target){
            var used=new HashSet<HealthComponent>();var origin=body.aimOrigin;
            // Up to Count links, ending early when no next target is found.
            for(int i=0;i<spec.Count&&target;i++){
                // The chain breaks on a non-enemy or a failed Combat.Clear between the last link
                // and the target.
                if(!Combat.Enemy(body,target)||!Combat.Clear(origin,target.body.corePosition))break;
                var end=target.body.corePosition;used.Add(target);Combat.Hit(body,target,spec,spec.Damage*power,element,end,-1f);
                // Each jump starts at the last victim and searches within Radius, with every
                // victim so far excluded.
                Emit(0,origin,end,0.1f,element,0.28f,false,spec.Id,null,"impact");origin=end;target=Combat.Target(body,origin,Vector3.forward,spec.Radius,used,-1f);
            }
        }
        void FixedUpdate(){
            // Runs on clients too, so a dead body also tears down its local visuals.
            if(!body||!body.healthComponent||!body.healthComponent.alive){Clear();return;}
            if(!NetworkServer.active)return;
            if(RhythmStacks>0&&Time.fixedTime>=RhythmUntil&&!body.HasBuff(Combat.Empowered)){RhythmStacks=0;body.SetBuffCount(Combat.Rhythm.buffIndex,0);SetDirtyBit(1u);}
            // Iterates backwards so RemoveAt leaves unvisited indices valid; a job ends when Tick
            // returns true or 0.02 s after Until.
            for(int i=jobs.Count-1;i>=0;i--){var job=jobs[i];if(Tick(job)||Time.fixedTime>job.Until+0.02f)jobs.RemoveAt(i);}
            if(afflictionReady.Count>128)foreach(var p in afflictionReady.Where(p=>!p.Key||!p.Key.alive||p.Value<Time.fixedTime-10f).Select(p=>p.Key).ToArray())afflictionReady.Remove(p);
            // Expired or destroyed marks are pruned every tick.
            foreach(var p in marked.Where(p=>!p.Key||p.Value<Time.fixedTime).Select(p=>p.Key).ToArray())marked.Remove(p);
        }
        /// <summary>
        /// Advances one job by one fixed step and returns true when the job is finished.
        /// </summary>
        bool Tick(AttackJob job){
            var spec=job.Skill;
            if(job.Mode==ActionMode.Bolt){
                // Homing turns the heading toward a live target by up to 7 rad/s.
                if(job.Target&&job.Target.alive)job.Direction=Vector3.RotateTowards(job.Direction,(job.Target.body.corePosition-job.Position).normalized,7f*Time.fixedDeltaTime,0);
                // The step is speed×dt, capped at the range still left to travel.
                float distance=Mathf.Min(spec.Speed*Time.fixedDeltaTime,spec.Range-job.Travel);var start=job.Position;
                float blocked=Physics.Raycast(start,job.Direction,out var wall,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?wall.distance:distance;
                HealthComponent hit=null;Vector3 end=start+job.Direction*blocked;
                // The first enemy within a 0.4 sweep that passes Combat.Clear stops the bolt at
                // the contact point.
                foreach(var cast in Physics.SphereCastAll(start,0.4f,job.Direction,blocked,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance)){
                    var health=cast.collider.GetComponent<HurtBox>()?.healthComponent;if(!Combat.Enemy(body,health)||!Combat.Clear(start,cast.point))continue;
                    hit=health;end=cast.point;break;
                }
                // A wall stop nudges the end 0.05 off the surface. Travel counts the full step
                // even when the bolt was blocked.
                if(!hit&&blocked<distance-0.001f)end+=wall.normal*0.05f; job.Position=end;job.Travel+=distance;
                // Ends on a hit, on a wall, or once travel reaches range.
                bool done=(bool)hit||blocked<distance-0.001f||job.Travel>=spec.Range;
                // Skill 15 keeps one continuously updated record; other bolts add a trail segment
                // every 0.08 s.
                if(spec.Id==15)UpdateRavenFlight(job,start,end,done);
                else if(Time.fixedTime>=job.VisualAt){Emit(job.Element==Element.Soul?5:2,start,end,0.18f,job.Element,0.16f,false,spec.Id,null,"impact");job.VisualAt=Time.fixedTime+0.08f;}
                if(done){
                    // A radius above 2 detonates as an area at the end point, even on a direct
                    // hit.
                    if(spec.Radius>2f)Combat.Area(body,spec,end,spec.Radius,spec.Damage*job.Power,job.Element,null,-1f,200f);
                    else if(hit)Combat.Hit(body,hit,spec,spec.Damage*job.Power,job.Element,end,-1f);
                    if(!hit)FeedbackImpact(spec,job.Element,end);
                }
                return done;
            }
            if(job.Mode==ActionMode.Pull){
                // The pull ends early if the target dies, disappears or fails Combat.Clear from
                // the caster.
                if(!job.Target||!job.Target.alive||!Combat.Clear(body.aimOrigin,job.Target.body.corePosition))return true;
                // Drags the target toward a point 2 units ahead of the caster on the horizontal
                // aim.
                Vector3 targetPoint=body.corePosition+Vector3.ProjectOnPlane(Combat.Aim(body),Vector3.up).normalized*2f;Combat.Pull(body,job.Target.body,targetPoint,30f);
                // Once the 0.45 s pull ends, it deals an area hit at the target and the job
                // finishes.
                if(Time.fixedTime<job.Next)return false;Combat.Area(body,spec,job.Target.body.corePosition,spec.Radius,spec.Damage*job.Power,job.Element,null,-1f,400f);return true;
            }
            // Void zones pull enemies inside the radius toward the centre on every tick, before
            // the pulse timer check.
            if(job.Mode==ActionMode.Zone&&job.Element==Element.Void)foreach(var other in CharacterBody.readOnlyInstancesList)if(Combat.Enemy(body,other.healthComponent)&&Vector3.Distance(other.corePosition,job.Point)<spec.Radius)Combat.Pull(body,other,job.Point+Vector3.up,14f);
            // The small epsilon stops accumulated float error from delaying a shot or pulse by a
            // whole tick.
            if(Time.fixedTime+0.0001f<job.Next)return false;
            if(job.Mode==ActionMode.Volley){
                var element=Hero==HeroId.Tiamat&&spec.Id%12==9?Combat.Chromatic(job.Index):job.Element;
                // Fan spread 9° apart: Count 5 gives angles -18, -9, 0, 9, 18. Seek volleys all
                // fire straight.
                float angle=spec.Seek?0f:(job.Index-(spec.Count-1)*0.5f)*9f;
                Projectile(spec,element,job.Power,Quaternion.AngleAxis(angle,Vector3.up)*job.Direction,job.Target);
                // Shots are 0.14 s apart; the job ends when Remaining reaches zero.
                job.Next+=0.14f;job.Index++;return--job.Remaining<=0;}
            if(job.Mode==ActionMode.Zone){
                // Follow zones pulse at the body's current core; the Index feeds the chromatic
                // cycle.
                var point=spec.Follow?body.corePosition:job.Point+Vector3.up*0.8f;var element=Hero==HeroId.Tiamat&&spec.Id%12==10?Combat.Chromatic(job.Index):job.Element;
                Combat.Area(body,spec,point,spec.Radius,spec.Damage*job.Power,element);job.Index++;job.Next+=spec.Interval;return--job.Remaining<=0;}
            // A meteor strikes once, emits its blast and impact feedback, then ends.
            if(job.Mode==ActionMode.Meteor){Combat.Area(body,spec,job.Point+Vector3.up*0.8f,spec.Radius,spec.Damage*job.Power,job.Element,null,-1f,1200f);Emit(1,job.Point,job.Point,spec.Radius,job.Element,0.6f,false,spec.Id,null,"impact");FeedbackImpact(spec,job.Element,job.Point);return true;}
            return true;
        }
        void UpdateRavenFlight(AttackJob job,Vector3 from,Vector3 point,bool end){
            // Refreshed at most every 0.04 s, but the final segment is always written.
            if(!end&&Time.fixedTime<job.VisualAt)return;job.VisualAt=Time.fixedTime+0.04f;
            // The id is assigned lazily, so the first segment starts at the bolt's previous
            // position.
            if(job.VisualId==0){job.VisualId=++nextVisual;job.VisualPoint=from;}
            int index=records.FindIndex(r=>r.Id==job.VisualId);
            // From is the last drawn point, so segments join up; the short Until lets the record
            // expire soon after updates stop.
            var record=new VisualRecord{Id=job.VisualId,Kind=5,Skill=job.Skill.Id,From=job.VisualPoint,To=point,Element=job.Element,Radius=0.18f,Duration=0.04f,Until=Time.time+0.04f+0.02f,Sound="",Lane=""};
            job.VisualPoint=point;
            if(index>=0)records[index]=record;else records.Add(record);
            // A record evicted by the cap gets index -1 and is re-added.
            if(records.Count>64)records.RemoveAt(0);SetDirtyBit(1u);
        }
        /// <summary>
        /// Server only; each record gets a fresh id, and the oldest one is dropped past 64.
        /// </summary>
        public void Emit(int kind,Vector3 from,Vector3 to,float radius,Element element,float duration,bool follow=false,int skillId=-1,string sound=null,string lane="impact"){if(!NetworkServer.active)return;records.Add(new VisualRecord{Id=++nextVisual,Kind=kind,Skill=skillId,From=from,To=to,Radius=radius,Element=element,Duration=duration,Until=Time.time+duration,Follow=follow,Sound=sound??"",Lane=lane});if(records.Count>64)records.RemoveAt(0);SetDirtyBit(1u);}
        /// <summary>
        /// Server only: drops the skill's records, so its visuals retire on the next LateUpdate
        /// here and on every client.
        /// </summary>
        public void CancelSkillVisuals(int skillId){if(!NetworkServer.active)return;if(records.RemoveAll(r=>r.Skill==skillId)>0)SetDirtyBit(1u);}
        /// <summary>
        /// Runs on server and clients and reconciles the local visuals with the current records.
        /// </summary>
        void LateUpdate(){
            records.RemoveAll(r=>r.Until<=Time.time);
            // Visuals whose record expired, was cancelled or was evicted are retired and
            // destroyed.
            foreach(var pair in visuals.ToArray())if(!records.Any(r=>r.Id==pair.Key)){if(pair.Value){pair.Value.Retire(false);Destroy(pair.Value.gameObject);}visuals.Remove(pair.Key);}
            foreach(var record in records){
                bool created=false;
                // A visual is created on first sight of a record, or again if its object was
                // destroyed elsewhere.
                if(!visuals.TryGetValue(record.Id,out var visual)||!visual){var go=new GameObject("PantheonCombatVisual");visual=go.AddComponent<CombatVisual>();visual.Configure(record.Kind,record.Radius,record.Element,Hero,record.Skill);visuals[record.Id]=visual;created=true;}
                // Follow records are pinned to the caster's feet, so From and To are ignored.
                var origin=record.Follow&&body?body.footPosition+Vector3.up*0.15f:record.From;var target=record.Follow?origin:record.To;
                visual.SetFacing(body?Combat.Aim(body):Vector3.forward);
                float visibilityDelay=record.Skill==15&&record.Kind==5?0.02f:0f;
                // Progress is the elapsed fraction: with 0.1 s left of 0.4 s it is 0.75. Raven
                // segments are shifted by 0.02 s.
                visual.SetPose(origin,target,1f-Mathf.Clamp01((record.Until-Time.time-visibilityDelay)/Mathf.Max(0.01f,record.Duration)));
                // Adds the skill id to NativeVfx.GameplaySkillIds once a rendered visual exists
                // while a state machine is running that skill's PantheonSkillState.
                if(visual.RendererCount>0&&body&&body.GetComponents<EntityStateMachine>().Any(m=>m.state is PantheonSkillState s&&s.Spec!=null&&s.Spec.Id==record.Skill))NativeVfx.GameplaySkillIds.Add(record.Skill);
                // Sound plays only when the visual is created: cast sounds on the owner, others at
                // the origin.
                if(created&&!string.IsNullOrEmpty(record.Sound)){
                    if(record.Lane=="cast")FeedbackAudio.Play(gameObject,record.Sound,0.06f,"cast");else FeedbackAudio.PlayAt(gameObject,origin,record.Sound,0.15f,record.Lane);
                }
            }
        }
        public void Clear(){
            jobs.Clear();records.Clear();feedbackGeneration.Clear();feedbackPlayed.Clear();foreach(var visual in visuals.Values)if(visual)Destroy(visual.gameObject);visuals.Clear();
            // Rhythm reset is server only and requires the Rhythm buff to exist.
            if(NetworkServer.active&&body&&Combat.Rhythm){body.SetBuffCount(Combat.Rhythm.buffIndex,0);RhythmStacks=0;SetDirtyBit(1u);}
        }
        void OnDisable(){Clear();}
        void OnDestroy(){Clear();}
        /// <summary>
        /// Always writes the full state and returns true. Until is sent as remaining seconds
        /// because Time.time differs between machines.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer,bool initialState){
            writer.Write(Memories);writer.Write(ElementIndex);writer.Write(RhythmStacks);writer.Write(Casts);writer.Write(Hits);writer.Write(DirectKills);
            writer.Write(records.Count);foreach(var r in records){writer.Write(r.Id);writer.Write(r.Kind);writer.Write((int)r.Element);writer.Write(r.From);writer.Write(r.To);writer.Write(r.Radius);writer.Write(Mathf.Max(0f,r.Until-Time.time));writer.Write(r.Duration);writer.Write(r.Follow);writer.Write(r.Skill);writer.Write(r.Sound);writer.Write(r.Lane);}
            return true;
        }
        public override void OnDeserialize(NetworkReader reader,bool initialState){
            // The read order must match OnSerialize field for field.
            Memories=reader.ReadInt32();ElementIndex=reader.ReadInt32();RhythmStacks=reader.ReadInt32();Casts=reader.ReadInt32();Hits=reader.ReadInt32();DirectKills=reader.ReadInt32();
            // The client list is replaced wholesale; LateUpdate then creates and retires visuals
            // to match.
            int count=reader.ReadInt32();records.Clear();
            for(int i=0;i<count;i++)records.Add(new VisualRecord{Id=reader.ReadInt32(),Kind=reader.ReadInt32(),Element=(Element)reader.ReadInt32(),From=reader.ReadVector3(),To=reader.ReadVector3(),Radius=reader.ReadSingle(),Until=Time.time+reader.ReadSingle(),Duration=reader.ReadSingle(),Follow=reader.ReadBoolean(),Skill=reader.ReadInt32(),Sound=reader.ReadString(),Lane=reader.ReadString()});
        }
        /// <summary>
        /// A class, so changes made by Tick and UpdateRavenFlight persist in the jobs list.
        /// </summary>
        sealed class AttackJob{public SkillSpec Skill;public Element Element;public ActionMode Mode;public Vector3 Point,Position,Direction,VisualPoint;public HealthComponent Target;public float Power=1f;public float Next,Until,Travel,VisualAt;public int Remaining,Index,VisualId;public HashSet<HealthComponent> Victims=new HashSet<HealthComponent>();}
        /// <summary>
        /// A struct, so UpdateRavenFlight writes a changed copy back by index.
        /// </summary>
        struct VisualRecord{public int Id,Kind,Skill;public Element Element;public Vector3 From,To;public bool Follow;public float Radius,Until,Duration;public string Sound, Lane;}
    }
}
