/*
 * Runs a test sequence on a live boss body: it holds the 71-bone rig at a saved pose and snapshots
 * the default materials of its renderers. It then applies one shader change at a time (ramp, cull,
 * forced specular) and hands each frame to the capture callback. Every result goes to the check
 * callback as a pass flag plus message. Only the readiness, CharacterModel and material-count
 * gates end the run early. MaterialState records and compares material state, and PoseError
 * measures bone drift. The finally block puts back materials, property blocks, the motion flag and
 * the pose even if a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityShaderPropertyType = UnityEngine.Rendering.ShaderPropertyType;
namespace Zenlelin.PrismantleBoss
{
    internal static class BossBeastSurfaceValidation
    {
        /// <summary>
        /// Driven as a Unity coroutine. Each yield waits for end of frame, or one plain frame in
        /// batch mode, before the pose check and capture.
        /// </summary>
        internal static IEnumerator Run(Action<bool,string> check,CharacterBody body,Action<string> capture)
        {
            PrismantleModel model=body?body.GetComponent<PrismantleModel>():null;var assets=model&&model.Ready&&model.Shell?model.Shell.GetComponent<PrismantleBeastAssets>():null;
            // The rig must have exactly 71 live bones, because restorePose and PoseError index
            // 0..70 directly, and a capture callback must exist; otherwise one failing check is
            // reported and the run ends.
            bool ready=assets&&assets.Motion&&assets.Motion.Ready&&assets.Bones!=null&&assets.Bones.Length==71&&assets.Bones.All(b=>b)&&capture!=null;check(ready,"BEASTSURFACE actual ready71-bone instance and native capture callback");if(!ready)yield break;
            // The source pose and the motion component's enabled flag saved here are written back
            // in the finally block.
            var motion=assets.Motion;bool enabled=motion.enabled;Vector3[] positions=assets.Bones.Select(b=>b.localPosition).ToArray();Quaternion[] rotations=assets.Bones.Select(b=>b.localRotation).ToArray();Vector3[] scales=assets.Bones.Select(b=>b.localScale).ToArray();
            var model_cm=body.modelLocator.modelTransform.GetComponent<CharacterModel>();if(!model_cm){check(false,"BEASTSURFACE native CharacterModel missing");yield break;}
            // Only default materials on renderers owned by the beast assets are tested; Distinct
            // gives a material shared by several renderers a single MaterialState.
            var materials=model_cm.baseRendererInfos.Where(i=>assets.Renderers.Contains(i.renderer)&&i.defaultMaterial).Select(i=>i.defaultMaterial).Distinct().Select(m=>new MaterialState(m)).ToArray();
            check(materials.Length>0,"BEASTSURFACE default owned material count="+materials.Length);if(materials.Length==0)yield break;
            // Saved blocks keep the order of assets.Renderers, so fadeExact and the finally block
            // can index both arrays together.
            var blocks=assets.Renderers.Select(r=>{var b=new MaterialPropertyBlock();r.GetPropertyBlock(b);return b;}).ToArray();
            Action restorePose=()=>{if(!assets)return;for(int i=0;i<71;i++)if(assets.Bones[i]){assets.Bones[i].localPosition=positions[i];assets.Bones[i].localRotation=rotations[i];assets.Bones[i].localScale=scales[i];}};
            Vector3[] heldPositions=null,heldScales=null;Quaternion[] heldRotations=null;
            // The current pose is checked against two references. It must be within the PoseError
            // limits of the source snapshot. Once heldPositions exists, it must also match the
            // held pose with zero error, unless setterJustRan is true. Example: a 1e-7 position
            // drift passes the 1e-5 source limit but fails a non-setter check because helpP is not
            // 0.
            Func<string,bool,bool> poseHeld=(label,setterJustRan)=>{float p,r,s,helpP=0f,helpR=0f,helpS=0f;bool ok=PoseError(assets,positions,rotations,scales,out p,out r,out s),held=heldPositions==null||PoseError(assets,heldPositions,heldRotations,heldScales,out helpP,out helpR,out helpS),setter=setterJustRan||heldPositions==null||helpP==0f&&helpR==0f&&helpS==0f,result=ok&&held&&setter;check(result,"BEASTSURFACE pose "+label+" sourceMaxPosition="+p.ToString("G9")+" sourceMaxSignEquivalentQuaternionComponent="+r.ToString("G9")+" sourceMaxScale="+s.ToString("G9")+" getterAnchorMaxPosition="+helpP.ToString("G9")+" getterAnchorMaxQuaternionComponent="+helpR.ToString("G9")+" getterAnchorMaxScale="+helpS.ToString("G9")+" stationaryGetterPose="+setter+" setterJustRan="+setterJustRan+" limits position1e-5 quaternion1e-6 scale1e-6; captures require zero getter-anchor drift");return result;};
            // Compares emptiness and exact _Fade and _FadeBias values with the saved blocks; as
            // the renderer log notes, a missing value reads as zero, so absent and zero look alike
            // here.
            Func<bool> fadeExact=()=>{for(int i=0;i<blocks.Length;i++){if(!assets||!assets.Renderers[i])return false;var b=new MaterialPropertyBlock();assets.Renderers[i].GetPropertyBlock(b);if(b.isEmpty!=blocks[i].isEmpty||b.GetFloat("_Fade")!=blocks[i].GetFloat("_Fade")||b.GetFloat("_FadeBias")!=blocks[i].GetFloat("_FadeBias"))return false;}return true;};
            try{
                // Motion is disabled before the pose is written so it cannot move the bones
                // between frames. The pose read back after writing becomes the held anchor, which
                // absorbs any rounding done by the transform setters.
                motion.enabled=false;restorePose();poseHeld("initial-setter",true);heldPositions=assets.Bones.Select(b=>b.localPosition).ToArray();heldRotations=assets.Bones.Select(b=>b.localRotation).ToArray();heldScales=assets.Bones.Select(b=>b.localScale).ToArray();
                foreach(var s in materials)check(true,"BEASTSURFACE material="+s.Material.name+" shader="+s.Material.shader.name+" keywords="+string.Join(",",s.Keywords)+" ramp="+s.Describe("_RampInfo")+" cull="+s.Describe("_Cull"));
                for(int i=0;i<blocks.Length;i++)check(true,"BEASTSURFACE renderer="+assets.Renderers[i].name+" MPBempty="+blocks[i].isEmpty+" MPB_Fade="+blocks[i].GetFloat("_Fade")+" MPB_FadeBias="+blocks[i].GetFloat("_FadeBias")+" (zero may mean absent; no dither approval)");
                yield return Application.isBatchMode?null:new WaitForEndOfFrame();poseHeld("baseline",false);capture("beast-surface-baseline");
                // Each trial changes one float on every material that has it, then requires every
                // other property, keyword and the render queue to equal the snapshot.
                foreach(var s in materials)if(s.Material.HasProperty("_RampInfo"))s.Material.SetFloat("_RampInfo",1);
                yield return Application.isBatchMode?null:new WaitForEndOfFrame();check(poseHeld("ramp1",false)&&materials.All(s=>s.Matches("_RampInfo",1,false)),"BEASTSURFACE ONLY RampInfo1; other shader properties/keywords exact, stationary held71-bone getter pose");capture("beast-surface-ramp1");
                // Restore must run between trials, since Matches compares against the snapshot and
                // the next trial would fail if this change stayed.
                foreach(var s in materials)s.Restore();
                check(materials.All(s=>s.Matches()),"BEASTSURFACE ramp restored before independent cull trial");
                foreach(var s in materials)if(s.Material.HasProperty("_Cull"))s.Material.SetFloat("_Cull",0);
                    yield return Application.isBatchMode?null:new WaitForEndOfFrame();check(poseHeld("cull0",false)&&materials.All(s=>s.Matches("_Cull",0,false)),"BEASTSURFACE ONLY Cull0; other shader properties/keywords exact, stationary held71-bone getter pose");capture("beast-surface-cull0");
                foreach(var s in materials)s.Restore();
                check(materials.All(s=>s.Matches()),"BEASTSURFACE baseline restored before independent FORCE_SPEC trial");
                // Only materials passing SupportsForceSpec get the flag and keyword; all others
                // must still match the full baseline in the check below. A zero count is reported
                // as a failure, but the frame is still captured.
                int verified=0;foreach(var s in materials)if(s.SupportsForceSpec){s.Material.SetFloat("_ForceSpecOn",1);s.Material.EnableKeyword("FORCE_SPEC");verified++;check(true,"BEASTSURFACE FORCE_SPEC material="+s.Material.name+" configuredSpecularStrengthRetained="+s.Describe("_SpecularStrength")+" configuredSmoothnessRetained="+s.Describe("_Smoothness"));}
                check(verified>0,"BEASTSURFACE verified native HGStandard FORCE_SPEC material contracts="+verified);yield return Application.isBatchMode?null:new WaitForEndOfFrame();check(poseHeld("force-spec",false)&&materials.All(s=>s.SupportsForceSpec?s.Matches("_ForceSpecOn",1,true):s.Matches()),"BEASTSURFACE ONLY HGStandard _ForceSpecOn1 and FORCE_SPEC keyword; configured specular/smoothness and all other properties exact, stationary held71-bone getter pose");capture("beast-surface-force-spec");
                }finally{
                    foreach(var s in materials)s.Restore();
                    // Each saved block replaces the renderer's whole property block, not only its
                    // fade values.
                    for(int i=0;i<blocks.Length;i++)if(assets&&assets.Renderers[i])assets.Renderers[i].SetPropertyBlock(blocks[i]);
                    if(motion)motion.enabled=enabled;restorePose();check(poseHeld("finally-setter",true)&&motion&&motion.enabled==enabled&&materials.All(s=>s.Matches())&&fadeExact(),"BEASTSURFACE finally bounded setter-only pose rounding, exact material properties/keywords, MPB fade/empty state and original motion.enabled restored; complete opaque MPBs restored via captured blocks, next enabled LateUpdate resumes state observation");check(true,"BEASTSURFACE no geometry/effect/camera/lighting edits; labels baseline/ramp1/cull0/force-spec require human image comparison, not visual approval");
                }
        }
        /// <summary>
        /// Fails at once if assets or a bone is missing or any component is NaN or infinite,
        /// leaving the outputs at the maxima reached so far. Otherwise it reports the largest
        /// position distance, scale distance and quaternion component error over all 71 bones. It
        /// passes only if these are within 1e-5, 1e-6 and 1e-6.
        /// </summary>
        static bool PoseError(PrismantleBeastAssets assets,Vector3[] positions,Quaternion[] rotations,Vector3[] scales,out float position,out float quaternion,out float scale)
        {
            position=quaternion=scale=0;if(!assets)return false;
            for(int i=0;i<71;i++){
                var b=assets.Bones[i];if(!b)return false;Vector3 p=b.localPosition,s=b.localScale;Quaternion q=b.localRotation;
                if(!PrismantleBeastAssets.Finite(p)||!PrismantleBeastAssets.Finite(s)||!PrismantleBeastAssets.Finite(q.x)||!PrismantleBeastAssets.Finite(q.y)||!PrismantleBeastAssets.Finite(q.z)||!PrismantleBeastAssets.Finite(q.w))return false;position=Mathf.Max(position,Vector3.Distance(p,positions[i]));scale=Mathf.Max(scale,Vector3.Distance(s,scales[i]));
                // q and -q are the same rotation, so a bone's error is the smaller of the largest
                // absolute component of a-base and of a+base. Example: a=(0,0,0,1) and
                // base=(0,0,0,-1) give 2 for the difference and 0 for the sum, so the error is 0.
                Vector4 a=new Vector4(q.x,q.y,q.z,q.w),base_=new Vector4(rotations[i].x,rotations[i].y,rotations[i].z,rotations[i].w),ds=a-base_,ss=a+base_;
                quaternion=Mathf.Max(quaternion,Mathf.Min(Mathf.Max(Mathf.Abs(ds.x),Mathf.Abs(ds.y),Mathf.Abs(ds.z),Mathf.Abs(ds.w)),Mathf.Max(Mathf.Abs(ss.x),Mathf.Abs(ss.y),Mathf.Abs(ss.z),Mathf.Abs(ss.w))));
                }
            return position<=1e-5f&&quaternion<=1e-6f&&scale<=1e-6f;
        }
        /// <summary>
        /// Snapshot of one material's keywords, render queue and every shader property, used to
        /// restore and to compare exactly.
        /// </summary>
        sealed class MaterialState
        {
            internal readonly Material Material;internal readonly string[] Keywords;readonly int queue;
            sealed class Property{internal string Name;internal UnityShaderPropertyType Type;internal float Number;internal Vector4 Vector;internal Texture Texture;internal Vector2 Scale,Offset;}
            readonly List<Property> properties=new List<Property>();
            internal MaterialState(Material material){Material=material;Keywords=material.shaderKeywords.ToArray();queue=material.renderQueue;var shader=material.shader;
                // Textures keep their scale and offset, colors and vectors are stored as Vector4,
                // and every other property type is read through GetFloat.
                for(int i=0;i<shader.GetPropertyCount();i++){var p=new Property{Name=shader.GetPropertyName(i),Type=shader.GetPropertyType(i)};if(p.Type==UnityShaderPropertyType.Texture){p.Texture=material.GetTexture(p.Name);p.Scale=material.GetTextureScale(p.Name);p.Offset=material.GetTextureOffset(p.Name);}else if(p.Type==UnityShaderPropertyType.Color){p.Vector=material.GetColor(p.Name);}else if(p.Type==UnityShaderPropertyType.Vector){p.Vector=material.GetVector(p.Name);}else p.Number=material.GetFloat(p.Name);properties.Add(p);}}
            /// <summary>
            /// Returns the float as text or "absent"; used only in log messages.
            /// </summary>
            internal string Describe(string key){return Material.HasProperty(key)?Material.GetFloat(key).ToString():"absent";}
            /// <summary>
            /// True only for the Hopoo Games deferred standard shader when it has the texture,
            /// flag, specular and smoothness properties the FORCE_SPEC trial sets or logs.
            /// </summary>
            internal bool SupportsForceSpec{get{return Material&&Material.shader&&Material.shader.name=="Hopoo Games/Deferred/Standard"&&Material.HasProperty("_MainTex")&&Material.HasProperty("_ForceSpecOn")&&Material.HasProperty("_SpecularStrength")&&Material.HasProperty("_Smoothness");}}
            /// <summary>
            /// Writes back only the three floats the trials change, plus keywords and render queue;
            /// other properties are not written, so Matches is what confirms they still equal the
            /// snapshot.
            /// </summary>
            internal void Restore(){if(!Material)return;foreach(var p in properties)if(p.Type!=UnityShaderPropertyType.Texture&&p.Type!=UnityShaderPropertyType.Vector&&p.Type!=UnityShaderPropertyType.Color&&(p.Name=="_RampInfo"||p.Name=="_Cull"||p.Name=="_ForceSpecOn"))Material.SetFloat(p.Name,p.Number);Material.shaderKeywords=Keywords;Material.renderQueue=queue;}
            /// <summary>
            /// Compares exactly, with no tolerance. Keywords are compared as sorted sequences, so
            /// order is ignored but a duplicate counts. The float named by except must equal
            /// expected instead of its snapshot, and forceSpecKeyword adds FORCE_SPEC to the
            /// expected keywords. With no arguments, every float must equal its snapshot.
            /// </summary>
            internal bool Matches(string except=null,float expected=0f,bool forceSpecKeyword=false){var kw=forceSpecKeyword?Keywords.Concat(new[]{"FORCE_SPEC"}).Distinct():Keywords;if(!Material||Material.renderQueue!=queue||!Material.shaderKeywords.OrderBy(x=>x).SequenceEqual(kw.OrderBy(x=>x)))return false;foreach(var p in properties){if(p.Type==UnityShaderPropertyType.Texture){if(Material.GetTexture(p.Name)!=p.Texture||!Material.GetTextureScale(p.Name).Equals(p.Scale)||!Material.GetTextureOffset(p.Name).Equals(p.Offset))return false;}else if(p.Type==UnityShaderPropertyType.Color){if(!((Vector4)Material.GetColor(p.Name)).Equals(p.Vector))return false;}else if(p.Type==UnityShaderPropertyType.Vector){if(!Material.GetVector(p.Name).Equals(p.Vector))return false;}else{float expect=p.Name==except?expected:p.Number;if(!Material.GetFloat(p.Name).Equals(expect))return false;}}return true;}
        }
    }
}
