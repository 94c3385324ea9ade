/*
 * Drives scripted validation coroutines that move a hero through idle, run, glide, release and
 * landing, capture four animation phases per skill, probe native particle effects under full and
 * reduced settings, and count distinct portrait textures. Each check is sent through Check, and
 * scene captures are queued as closures on captures. Each closure reads game state only when it
 * runs, not when it is queued. Time.captureFramerate is forced to 60 while capturing and restored
 * afterwards, so every rendered frame advances Time by exactly 1/60 s. ArmMotionCapture,
 * CaptureMotionFrame and EndMotionCapture share the motion* fields as one capture session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using KinematicCharacterController;
using Zenlelin.Asterius;
using Zenlelin.Habeas;
using Zenlelin.Sjorn;
using Zenlelin.Meltatix;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object=UnityEngine.Object;

namespace Zenlelin.Pantheon {
    internal sealed partial class Validation : MonoBehaviour {

        /// <summary>
        /// Writes the rest mesh, the baked posed mesh, a .skin file and a .used.weights file, each
        /// named from a pantheon-label stem under the BepInEx root. The .skin file holds the bone
        /// count, then sixteen floats per bone in row-major order. Each matrix is the renderer's
        /// worldToLocal times the bone's localToWorld times its bindpose, giving the skinning
        /// transform in the renderer's own space. bindposes must have at least as many entries as
        /// bones, or the indexing throws.
        /// </summary>
        static void SaveModelSkin(ModelIdentity id,string label,Mesh baked){
            string stem=Path.Combine(BepInEx.Paths.BepInExRootPath,"pantheon-"+label);
            var r=id.Renderer;var mesh=r.sharedMesh;WriteModelMesh(stem+".rest.mesh",mesh);WriteModelMesh(stem+".posed.mesh",baked);
            var bones=r.bones;var bind=mesh.bindposes;
            using(var skin=new BinaryWriter(File.Create(stem+".skin"))){
                skin.Write(bones.Length);
                for(int i=0;i<bones.Length;i++){
                    var m=r.transform.worldToLocalMatrix*bones[i].localToWorldMatrix*bind[i];
                    for(int row=0;row<4;row++)for(int col=0;col<4;col++)skin.Write(m[row,col]);
                }
            }
            using(var used=new BinaryWriter(File.Create(stem+".used.weights"))){
                // Four magic bytes and the vertex count come first, then 32 bytes per bone weight:
                // four int indices followed by four float weights.
                used.Write(new[]{(byte)'H',(byte)'W',(byte)'0',(byte)'1'});used.Write(mesh.vertexCount);
                foreach(var w in mesh.boneWeights){used.Write(w.boneIndex0);used.Write(w.boneIndex1);used.Write(w.boneIndex2);used.Write(w.boneIndex3);used.Write(w.weight0);used.Write(w.weight1);used.Write(w.weight2);used.Write(w.weight3);}
            }
            // The JSON sidecar stores the literal string "null" when the renderer has no shared
            // material or the material has no _MainTex, so the file can always be written.
            var metadata=new ModelSkinMetadata{label=label,hero=id.Key,capturedAtUtc=DateTime.UtcNow.ToString("o"),pluginVersion="0.6.1",bones=id.Names,
                rendererWorldScale=r.transform.lossyScale,material=r.sharedMaterial?r.sharedMaterial.name:"null",
                diffuseTexture=r.sharedMaterial&&r.sharedMaterial.GetTexture("_MainTex")?r.sharedMaterial.GetTexture("_MainTex").name:"null"};
            File.WriteAllText(stem+".skin.json",JsonUtility.ToJson(metadata,true));
        }

        /// <summary>
        /// Layout: four magic bytes, an int vertex count, three floats per vertex, an int index
        /// count, then one int per triangle index. mesh.triangles concatenates every submesh's
        /// triangles.
        /// </summary>
        static void WriteModelMesh(string path,Mesh mesh){
            using(var stream=new BinaryWriter(File.Create(path))){
                stream.Write(new[]{(byte)'H',(byte)'M',(byte)'0',(byte)'1'});
                var vertices=mesh.vertices;stream.Write(vertices.Length);foreach(var vertex in vertices){stream.Write(vertex.x);stream.Write(vertex.y);stream.Write(vertex.z);}
                var triangles=mesh.triangles;stream.Write(triangles.Length);foreach(var index in triangles)stream.Write(index);
            }
        }
        /// <summary>
        /// Steps the body through idle, sprint, elevated held-jump fall, release and landing, then
        /// teleports it back. Before each queued check it waits for the state to settle, and after
        /// each one it yields two frames. At 60 fps, the .45 s sprint window is 27 frames. The
        /// finally block restores the capture rate and clears inputs, but only touches inputs while
        /// the body still exists.
        /// </summary>
        IEnumerator ModelLocomotionChecks(CharacterBody owner,HeroSpec hero){
            var motion=owner.modelLocator.modelTransform.GetComponent<ModelMotion>();var motor=owner.characterMotor;var input=owner.inputBank;
            Vector3 origin=owner.footPosition;int originalRate=Time.captureFramerate;Time.captureFramerate=60;
            try{
                // Clears movement, jump and sprint so the idle capture after the .8 s wait starts
                // from neutral input.
                input.moveVector=Vector3.zero;input.jump.PushState(false);input.sprint.PushState(false);owner.isSprinting=false;
                yield return new WaitForSeconds(.8f);
                captures.Enqueue(()=>CaptureLocomotion(owner,hero.Key,"idle-loop"));
                yield return null;yield return null;
                input.moveVector=Vector3.left;input.sprint.PushState(true);owner.isSprinting=true;
                // isSprinting is set again on every frame of the window rather than once.
                float until=Time.time+.45f;while(Time.time<until){owner.isSprinting=true;yield return null;}
                captures.Enqueue(()=>{
                    // Only speed in the horizontal plane counts. The run check needs MoveBlend
                    // above .15, Locomotion equal to "run" and more than .5 m/s.
                    float ground=Vector3.ProjectOnPlane(motor.velocity,Vector3.up).magnitude;
                    Check(motion.MoveBlend>.15f&&motion.Locomotion=="run"&&ground>.5f,hero.Name+": actual moving sprint drives authored run cycle (speed="+ground.ToString("F2")+"m/s)");
                    CaptureLocomotion(owner,hero.Key,"run");
                });
                yield return null;yield return null;
                input.moveVector=Vector3.zero;input.sprint.PushState(false);owner.isSprinting=false;
                // Lifts the body 8 m above its start, ungrounds the motor for .1 s and gives it 8
                // m/s of downward velocity, so the next steps begin in the air.
                TeleportHelper.TeleportBody(owner,origin+Vector3.up*8f);motor.Motor.ForceUnground(.1f);
                motor.velocity=Vector3.down*8f;
                // Jump is held down while its press is marked as claimed, so the glide test is
                // driven by holding jump.
                input.jump.PushState(true);input.jump.hasPressBeenClaimed=true;
                // Waits at most 1.2 s for gliding to begin. A body without a WingedGlide counts as
                // not gliding, so the later check fails rather than throwing.
                until=Time.time+1.2f;while(Time.time<until&&!(owner.GetComponent<WingedGlide>()?.IsGliding??false))yield return null;
                yield return new WaitForSeconds(.25f);
                captures.Enqueue(()=>{
                    Check((owner.GetComponent<WingedGlide>()?.IsGliding??false)&&motion.GlideBlend>.8f&&!motor.isGrounded,
                        hero.Name+": held-jump falling pose uses actual replicated glide state");
                    CaptureLocomotion(owner,hero.Key,"glide");
                });
                yield return null;yield return null;
                // Releasing jump and waiting .25 s must bring GlideBlend below .1 while the body
                // is still airborne.
                input.jump.PushState(false);yield return new WaitForSeconds(.25f);
                captures.Enqueue(()=>{
                    Check(!(owner.GetComponent<WingedGlide>()?.IsGliding??false)&&motion.GlideBlend<.1f&&!motor.isGrounded,
                        hero.Name+": release returns smoothly to falling pose");
                    CaptureLocomotion(owner,hero.Key,"glide-release");
                });
                yield return null;yield return null;
                // Waits up to 4 s for ground contact. The landing check then needs LandingBlend
                // above .1.
                until=Time.time+4.0f;while(!motor.isGrounded&&Time.time<until)yield return null;
                captures.Enqueue(()=>{
                    Check(motor.isGrounded&&motion.LandingBlend>.1f,hero.Name+": real ground contact drives bounded landing settle");
                    CaptureLocomotion(owner,hero.Key,"landing");
                });
                yield return null;yield return null;
                TeleportHelper.TeleportBody(owner,origin);motor.velocity=Vector3.zero;yield return new WaitForSeconds(.3f);
            }finally{Time.captureFramerate=originalRate;if(owner){input.jump.PushState(false);input.sprint.PushState(false);input.moveVector=Vector3.zero;owner.isSprinting=false;}}

        }
        /// <summary>
        /// Captures the model under the label key-state, then writes a .locomotion.json beside it
        /// recording the ModelMotion blends, stride phase, grounded and gliding flags, held jump,
        /// sprint and velocity at that moment.
        /// </summary>
        void CaptureLocomotion(CharacterBody owner,string key,string state){
            string label=key+"-"+state;CaptureModel(owner,label);
            var motion=owner.modelLocator.modelTransform.GetComponent<ModelMotion>();var motor=owner.characterMotor;
            var capture=new LocomotionCaptureMetadata{label=label,state=motion.Locomotion,moveBlend=motion.MoveBlend,airBlend=motion.AirBlend,glideBlend=motion.GlideBlend,
                landingBlend=motion.LandingBlend,stridePhase=motion.StridePhase,grounded=motor.isGrounded,gliding=owner.GetComponent<WingedGlide>()?.IsGliding??false,
                heldJump=owner.inputBank.jump.down,sprinting=owner.isSprinting,velocity=motor.velocity,capturedAtUtc=DateTime.UtcNow.ToString("o")};
            File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath,"pantheon-"+label+".locomotion.json"),JsonUtility.ToJson(capture,true));
        }


        /// <summary>
        /// Starts a four-phase capture session for one skill. Any session still open is ended
        /// first, which runs its completeness check and restores its saved capture rate before the
        /// current rate is saved again.
        /// </summary>
        void ArmMotionCapture(CharacterBody owner,int skillId){
            if(motionSkill!=null)EndMotionCapture();
            motionOwner=owner;motionSkill=KitCatalog.Get(skillId);motionCaptured=new bool[4];motionLanding=-1f;motionSawAir=false;originalCaptureFramerate=Time.captureFramerate;Time.captureFramerate=60;
        }
        /// <summary>
        /// The null guard makes repeated calls harmless. The check passes only if all four slots
        /// were filled before the session ended.
        /// </summary>
        void EndMotionCapture(){
            if(motionSkill==null)return;
            Check(motionCaptured.All(x=>x),"Four actual animation phases captured for "+motionSkill.Name);Time.captureFramerate=originalCaptureFramerate;motionSkill=null;motionOwner=null;
        }
        /// <summary>
        /// Runs per frame while a session is armed. The first unfilled slot is the phase being
        /// waited for, and at most one phase is captured per call. For a Dash skill, slot 2 fires
        /// once the skill state's Progress reaches .6.
        /// </summary>
        void CaptureMotionFrame(){
            if(motionSkill==null)return;
            // A destroyed owner ends the session at once, so any unfilled phases fail the check.
            if(!motionOwner){EndMotionCapture();return;}
            // Looks for the state machine whose current state is a PantheonSkillState for this
            // skill. The result is null once the skill has left that state.
            var state=motionOwner.GetComponents<EntityStateMachine>().Select(m=>m.state as PantheonSkillState).FirstOrDefault(s=>s?.Spec?.Id==motionSkill.Id);
            var model=motionOwner.modelLocator?.modelTransform;
            var motion=model?model.GetComponent<ModelMotion>():null;
            bool grounded=motionOwner.characterMotor&&motionOwner.characterMotor.isGrounded;
            int slot=Array.FindIndex(motionCaptured,x=>!x);if(slot<0){EndMotionCapture();return;}
            // With no active state, progress counts as 1, the finished value.
            float progress=state?.Progress??1f;
            bool ready=false,transition=false;
            // Each mode has its own progress thresholds for the four slots. Modes not listed, Leap
            // included, use .12, .34, .58 and .86, and Leap records these only as the target field
            // in the metadata.
            float[] targetsBySlot=motionSkill.Mode==ActionMode.Flight?new[]{.02f,.12f,.58f,.86f}:motionSkill.Mode==ActionMode.Guard?new[]{.12f,.85f,.91f,.96f}:
                motionSkill.Mode==ActionMode.Blink?new[]{.05f,.18f,.8f,.91f}:motionSkill.Mode==ActionMode.Dash?new[]{.05f,.2f,.6f,.86f}:new[]{.12f,.34f,.58f,.86f};
            // A Leap skill fills slot 0 at progress .02. The later slots wait until the body has
            // been airborne during the skill and then touches ground. They fire 0, .05 and .11 s
            // after that landing, which is 0, 3 and 7 frames at 60 fps. Leap captures flag
            // landingTransition once the skill state has already ended.
            if(motionSkill.Mode==ActionMode.Leap){
                if(state!=null&&!grounded)motionSawAir=true;
                if(slot==0){
                    ready=state!=null&&progress>=.02f;
                }else{
                    if(motionSawAir&&grounded&&motionLanding<0f)motionLanding=Time.time;
                    if(motionLanding>=0f){
                        float[] landingTimes={0,0,.05f,.11f};
                        ready=Time.time-motionLanding>=landingTimes[slot];
                        transition=state==null;
                    }
                }
            }else ready=state!=null&&motion&&motion.ActiveSkill==motionSkill.Id&&progress>=targetsBySlot[slot];
            if(!ready)return;
            // The hero is found by dividing the skill Id by 12. Skill 15, for example, maps to
            // Heroes[1].
            string label=KitCatalog.Heroes[motionSkill.Id/12].Key+"-skill-"+motionSkill.Id+"-"+motionPhases[slot];
            var metadata=new MotionCaptureMetadata{label=label,skillId=motionSkill.Id,phase=motionPhases[slot],mode=motionSkill.Mode.ToString(),progress=progress,
                target=targetsBySlot[slot],state=state?.GetType().FullName??"Main after real landing",
                activeSkill=motion?motion.ActiveSkill:-1,grounded=grounded,landingTransition=transition,
                capturedAtUtc=DateTime.UtcNow.ToString("o"),velocity=motionOwner.characterMotor?motionOwner.characterMotor.velocity:Vector3.zero};
            CaptureModel(motionOwner,label);
            File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath,"pantheon-"+label+".motion.json"),JsonUtility.ToJson(metadata,true));
            motionCaptured[slot]=true;if(motionCaptured.All(x=>x))EndMotionCapture();
        }

        /// <summary>
        /// For the three heroes checked, spawns an invincible, frozen body and picks its Zone
        /// skill, requiring the Soul element for RavenQueen. It then builds a standalone
        /// CombatVisual once with full effects and once with reduced effects. Each visual is
        /// checked at .3 s and 1.2 s of age, then retired and checked for cleanup. The furnace
        /// probes run next, and the ReducedEffects setting is restored in the finally block.
        /// </summary>
        IEnumerator NativeFieldProbeChecks(Vector3 origin){
            var priorReducedFieldProbe=Plugin.ReducedEffects.Value;
            try{
            foreach(var hero in KitCatalog.Heroes.Where(h=>h.Id==HeroId.RavenQueen||h.Id==HeroId.Void||h.Id==HeroId.Asteria)){
                var master=Spawn(Content.Bodies[hero.Id],origin,TeamIndex.Player);var owner=master.GetBody();
                owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);Freeze(owner);yield return new WaitForSeconds(.5f);
                // First throws if the hero has no matching Zone skill.
                var skill=hero.Skills.First(s=>s.Mode==ActionMode.Zone&&(hero.Id!=HeroId.RavenQueen||s.Element==Element.Soul));
                foreach(bool reduced in new[]{false,true}){
                    Plugin.ReducedEffects.Value=reduced;
                    var go=new GameObject("PantheonNativeFieldProbe");var visual=go.AddComponent<CombatVisual>();
                    visual.Configure(1,skill.Radius,skill.Element,hero.Id,skill.Id);
                    visual.SetFacing(Vector3.forward);visual.SetPose(origin+Vector3.up*.15f,origin,.1f);
                    var effects=visual.NativeInstances;
                    try{
                        float began=Time.time;
                        foreach(float age in new[]{.3f,1.2f}){
                            // The pose is set again every frame until the visual reaches the
                            // target age.
                            while(Time.time-began<age){visual.SetPose(origin+Vector3.up*.15f,origin,.1f);yield return null;}
                            string phase=age<1?"birth":"mature";
                            string label="field-probe-"+hero.Key+"-"+(reduced?"reduced":"full")+"-"+phase;
                            // Unity's boolean test treats destroyed instances as false, so a
                            // destroyed effect fails the ownership part of this check.
                            Check(effects.Any(v=>v&&v.AliveParticleCount>0)&&effects.All(v=>v&&v.UnsafeComponentCount==0),label+": live native particles and sanitized ownership");
                            captures.Enqueue(()=>CapturePresentationScene(owner,label,visual));
                            yield return null;
                        }
                        visual.Retire(false);Object.Destroy(go);yield return new WaitForSeconds(.55f);
                        // effects was captured before retirement, so after the .55 s tail every
                        // entry must now compare as destroyed.
                        Check(effects.All(v=>!v),hero.Key+" field probe: bounded native tail cleanup");
                    }finally{if(go)Object.Destroy(go);}
                }
                master.DestroyBody();NetworkServer.Destroy(master.gameObject);yield return null;
            }
            // The nested probe coroutine is stepped by hand, and each value it yields is passed
            // through, so Unity still honours its waits.
            var furnace=NativeFurnaceProbeChecks(origin);
            while(furnace.MoveNext())yield return furnace.Current;
            // failures counts across the whole run, so this final check passes only if no earlier
            // check has failed.
            Check(failures==0,"Focused native field visual probe completed (not full release validation)");
            }finally{Plugin.ReducedEffects.Value=priorReducedFieldProbe;}
        }

        /// <summary>
        /// For each skill of one hero, forces full effects, clears the controller and emits three
        /// visuals: kind 6 to the left, the skill's release kind at the centre and kind 7 to the
        /// right. It then records a NativeSkillRow, checks the particle clocks and cleanup, and
        /// finally rewrites the shared report JSON with every row gathered so far.
        /// </summary>
        IEnumerator NativeVfxFamilyChecks(CharacterBody owner,CharacterBody enemy,HeroSpec hero){
            var controller=owner.GetComponent<PantheonCombatController>();
            bool reducedVfx=Plugin.ReducedEffects.Value;
            Plugin.ReducedEffects.Value=false;
            try{
            foreach(var skill in hero.Skills){
                controller.Clear();yield return null;
                // Skill 15 is forced to kind 5 instead of the kind chosen by ReleaseKind.
                int kind=skill.Id==15?5:CombatVisual.ReleaseKind(skill);
                var center=owner.corePosition+Vector3.forward*3f;
                var releaseEnd=kind==3?center+Vector3.up*5:center;
                // Kinds 0 and 4 start their impact 5 units ahead of the centre, kinds 2 and 5 one
                // unit ahead, and every other kind at the centre. Kind 3 ends its release 5 units
                // up.
                var impactStart=kind==0||kind==4?center+Vector3.forward*5:kind==2||kind==5?center+Vector3.forward:center;
                controller.Emit(6,center-Vector3.right*3,center-Vector3.right*3,.7f,skill.Element,.65f,false,skill.Id,null,"impact");
                controller.Emit(kind,releaseEnd,impactStart,kind==1?Mathf.Max(2,skill.Radius):kind==3?1.2f:.2f,skill.Element,.65f,false,skill.Id,null,"impact");
                controller.Emit(7,center+Vector3.right*3,center+Vector3.right*3,.65f,skill.Element,.65f,false,skill.Id,null,"impact");
                // Kind 1 Projectile or WaveSlash skills are captured at .035 s, Zone and Empower
                // skills at .3 s, and all others at .08 s.
                float captureAge=kind==1&&(skill.Mode==ActionMode.Projectile||skill.Mode==ActionMode.WaveSlash)?.035f:
                    skill.Mode==ActionMode.Zone||skill.Mode==ActionMode.Empower?.3f:.08f;
                yield return new WaitForSeconds(captureAge);
                var visuals=controller.OwnedVisuals.Where(v=>v.SkillId==skill.Id).ToArray();
                var effects=visuals.SelectMany(v=>v.NativeInstances).Where(v=>v).ToArray();
                var release=visuals.FirstOrDefault(v=>v.Kind==kind);
                string id=hero.Key+"-"+skill.Slot+"-"+skill.Variant;
                var row=new NativeSkillRow{id=id,hero=hero.Key,slot=skill.Slot,variant=skill.Variant,skillState=skill.StateType.FullName,
                    productionFamily=skill.Mode+"/"+skill.Element,consumerTrigger="cosmetic fixture through production PantheonCombatController.Emit/LateUpdate",
                    capturedAtUtc=DateTime.UtcNow.ToString("o"),sourceAddresses=effects.Select(v=>v.Address).Distinct().ToArray(),
                    actualConsumerObserved=effects.Length>0,particleSystems=effects.Sum(v=>v.ParticleSystemCount),
                    aliveParticles=effects.Sum(v=>v.AliveParticleCount),texturedRenderers=effects.Sum(v=>v.TexturedRendererCount),
                    unsafeComponents=effects.Sum(v=>v.UnsafeComponentCount)};
                var flock=release?release.GetComponent<RavenSwarm>():null;Quaternion wing=Quaternion.identity;
                if(skill.Id==15){
                    row.authoredBirds=flock?flock.BirdCount:0;
                    row.authoredBirdRenderers=release?release.GetComponentsInChildren<MeshRenderer>().Length:0;
                    // For skill 15 the observed flag is replaced by this stricter test: three
                    // birds, nine mesh renderers and no native instances on the release. The
                    // combined check below depends on it too.
                    row.actualConsumerObserved=flock&&row.authoredBirds==3&&row.authoredBirdRenderers==9&&release.NativeInstances.Length==0;
                    Check(row.actualConsumerObserved,id+": flight uses three articulated mesh birds with nine renderers and no generic projectile");
                    // Saves the lead wing's rotation so it can be compared after the .06 s wait.
                    if(flock)wing=flock.LeadingWingRotation;
                }
                Check(row.actualConsumerObserved&&row.particleSystems>0&&row.texturedRenderers>0&&row.unsafeComponents==0,
                    id+": production cast and impact use native textured particles without unsafe components");
                if(release){captures.Enqueue(()=>CapturePresentationDetail(hero.Key+"-native-skill-"+skill.Id,release));yield return null;}
                row.captures=new[]{new NativeCaptureRow{kind="detail",file="pantheon-"+hero.Key+"-native-skill-"+skill.Id+"-detail.png",
                    capturedAtUtc=DateTime.UtcNow.ToString("o"),ageSeconds=captureAge,particleCount=release?release.NativeInstances.Sum(v=>v.AliveParticleCount):0}};
                // Sums the particle clocks before the wait. Afterwards at least one system must be
                // playing and the sum must have changed by more than .0001.
                float clock=effects.Where(v=>v).Sum(v=>v.ParticleClock);
                yield return new WaitForSeconds(.06f);
                Check(effects.Where(v=>v).Sum(v=>v.PlayingParticleSystemCount)>0&&Mathf.Abs(effects.Where(v=>v).Sum(v=>v.ParticleClock)-clock)>.0001f,
                    id+": native particle clocks advance after warm start");
                if(skill.Id==15){
                    // The wing counts as animated only if it has turned more than one degree.
                    row.wingAnimationObserved=flock&&Quaternion.Angle(wing,flock.LeadingWingRotation)>1f;
                    Check(row.wingAnimationObserved,id+": the lead raven flaps through live render frames");
                    if(flock){captures.Enqueue(()=>CapturePresentationDetail(hero.Key+"-native-skill-"+skill.Id+"-wing-phase",release));yield return null;}
                }
                yield return new WaitForSeconds(1.05f);
                // After 1.05 s more, every visual and effect gathered for this skill must be
                // destroyed.
                row.cleanupPassed=visuals.All(v=>!v)&&effects.All(v=>!v);
                Check(row.cleanupPassed,id+": native cosmetic family naturally retires all owned instances including bounded fade tails");
                nativeRootReport.rows.Add(row);
            }
            // The report is written once per hero call, and nativeRootReport keeps rows from
            // earlier calls.
            nativeRootReport.observedGameplaySkillIds=NativeVfx.GameplaySkillIds.OrderBy(i=>i).ToArray();
            File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath,"pantheon-root-native-vfx.json"),JsonUtility.ToJson(nativeRootReport,true));
            Check(NativeVfx.MissingAssets==0,hero.Key+": all native source addresses loaded without fallback");
            }finally{controller.Clear();Plugin.ReducedEffects.Value=reducedVfx;}
        }
        /// <summary>
        /// The same set of textures is passed to every CheckPortrait call, for the catalog heroes
        /// and the four legacy bodies. Because it is a HashSet, shared textures count once, and the
        /// final count must be exactly ten.
        /// </summary>
        void CheckPortraits(){
            var portraitTextures=new HashSet<Texture>();
            foreach(var hero in KitCatalog.Heroes)CheckPortrait(hero.Key,Content.Bodies[hero.Id],Icons.Load(hero.Key+"-portrait").texture,portraitTextures);
            CheckPortrait("habeas",LegacyModules.Bodies["habeas"],Zenlelin.Habeas.SkillIcons.Load("portrait").texture,portraitTextures);
            CheckPortrait("meltatix",LegacyModules.Bodies["meltatix"],Zenlelin.Meltatix.SkillIcons.Load("portrait").texture,portraitTextures);
            CheckPortrait("asterius",LegacyModules.Bodies["asterius"],Zenlelin.Asterius.SkillIcons.Load("portrait").texture,portraitTextures);
            CheckPortrait("sjorn",LegacyModules.Bodies["sjorn"],Zenlelin.Sjorn.SkillIcons.Load("portrait").texture,portraitTextures);
            Check(portraitTextures.Count==10,"Ten distinct character-selection portrait textures");
        }
    }
}
