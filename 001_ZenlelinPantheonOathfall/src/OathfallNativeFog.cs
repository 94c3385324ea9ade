/*
 * Adds a fog post-process volume for each local player's scene camera while the component's own
 * scene is active. Build attaches at most one instance per stage object. Update drops bindings
 * whose camera, layer or owned objects died, keeps each fog end tied to its camera's far clip, and
 * once per unscaled second looks for new SceneCameras, up to four. Each binding owns a hidden root
 * object, a volume, a profile and RampFog settings. Release destroys them when a camera is lost,
 * the active scene changes, or the component is disabled or destroyed.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall
{
    // Mod-owned RampFog assigned to native cameras' target PostProcessLayers.
    internal sealed class OathfallNativeFog : MonoBehaviour
    {
        private const int MaxCameras=4,VolumeLayer=20;
        /// <summary>
        /// farClip remembers the last far plane applied to fogOne, which lets UpdateFarClip skip
        /// unchanged frames.
        /// </summary>
        private sealed class Binding{internal Camera camera;internal PostProcessLayer layer;internal GameObject root;internal PostProcessProfile profile;internal PostProcessVolume volume;internal RampFog settings;internal float farClip;}
        private readonly List<Binding> bindings=new List<Binding>(MaxCameras);
        private float nextDiscovery;
        internal static OathfallNativeFog Build(GameObject stageOwner)
        {
            if(!stageOwner)throw new System.ArgumentNullException("stageOwner");
            var existing=stageOwner.GetComponent<OathfallNativeFog>();if(existing)return existing;
            return stageOwner.AddComponent<OathfallNativeFog>();
        }
        internal int OwnedCameraCount{get{return bindings.Count;}}
        internal void CollectOwnedResources(List<Object> destination)
        {
            if(destination==null)throw new System.ArgumentNullException("destination");
            foreach(var binding in bindings)
            {
                if(binding.root)destination.Add(binding.root);
                if(binding.volume)destination.Add(binding.volume);
                if(binding.profile)destination.Add(binding.profile);
                if(binding.settings)destination.Add(binding.settings);
            }
        }
        internal string DiagnosticStatus{get{
            var result="bindings="+bindings.Count+" cap="+MaxCameras+" volumeLayer="+VolumeLayer+" priority=10 discoverySeconds=1";
            foreach(var binding in bindings)result+="; camera="+(binding.camera?binding.camera.name:"lost")+"#"+(binding.camera?binding.camera.GetInstanceID():0)+" targetLayerId="+(binding.layer?binding.layer.GetInstanceID():0)+" rootAlive="+(bool)binding.root+" profileAlive="+(bool)binding.profile+" settingAlive="+(bool)binding.settings+" far="+binding.farClip+" fogOne="+(binding.settings?binding.settings.fogOne.value:0f);
            return result;
        }}

        private bool OwnStageActive{get{return SceneManager.GetActiveScene()==gameObject.scene;}}
        private void Update()
        {
            // Leaving the owning scene releases everything; discovery restarts if that scene
            // becomes active again.
            if(!OwnStageActive){ReleaseAll();return;}
            // Iterates backwards so RemoveAt does not skip the next binding.
            for(int i=bindings.Count-1;i>=0;i--)
            {
                var binding=bindings[i];
                if(!Valid(binding.camera,binding.layer)||!binding.root||!binding.profile||!binding.settings){Release(binding);bindings.RemoveAt(i);continue;}
                UpdateFarClip(binding);
            }
            // Runs discovery at most once per unscaled second, unaffected by time scale or pause.
            if(Time.unscaledTime<nextDiscovery)return; nextDiscovery=Time.unscaledTime+1f;
            // Native scene/camera discovery, not a serialized MainStage field.
            foreach(var sceneCamera in Object.FindObjectsOfType<SceneCamera>())
            {
                // The cap counts existing bindings, so no more than four cameras are ever bound.
                if(bindings.Count>=MaxCameras)break;
                if(!sceneCamera || !sceneCamera.isActiveAndEnabled || !sceneCamera.cameraRigController || sceneCamera.cameraRigController.localUserViewer==null)continue;
                var camera=sceneCamera.GetComponent<Camera>(); var layer=camera?camera.GetComponent<PostProcessLayer>():null;
                if(!Valid(camera,layer))continue;
                // Skips cameras that already have a binding, so a camera is never bound twice.
                bool duplicate=false;foreach(var binding in bindings)if(binding.camera==camera){duplicate=true;break;}
                if(!duplicate)CreateBinding(camera,layer);
            }
        }
        private static bool Valid(Camera camera,PostProcessLayer layer)
        {
            // The camera's PostProcessLayer must include layer 20 in its volume mask, because the
            // fog volume's root is placed on that layer.
            if(!camera || !camera.isActiveAndEnabled || !layer || !layer.isActiveAndEnabled || (layer.volumeLayer.value & (1<<VolumeLayer))==0)return false;
            var sceneCamera=camera.GetComponent<SceneCamera>();
            return sceneCamera && sceneCamera.isActiveAndEnabled && sceneCamera.cameraRigController && sceneCamera.cameraRigController.localUserViewer!=null;
        }
        private void CreateBinding(Camera camera,PostProcessLayer layer)
        {
            var binding=new Binding{camera=camera,layer=layer};
            // On any exception the partly built binding is released before rethrowing, so nothing
            // it created is left behind.
            try{
            // The root stays inactive until the volume is fully configured, and the root is then
            // activated.
            binding.root=new GameObject("OathfallNativeFog-camera-"+camera.GetInstanceID());binding.root.SetActive(false);binding.root.layer=VolumeLayer;binding.root.transform.SetParent(transform,false);
            binding.profile=ScriptableObject.CreateInstance<PostProcessProfile>();binding.profile.name="Oathfall-owned-native-fog-profile";
            binding.settings=ScriptableObject.CreateInstance<RampFog>();binding.settings.name="Oathfall-owned-native-fog-settings";
            binding.settings.enabled.value=true;binding.settings.enabled.overrideState=true;
            Override(binding.settings.fogIntensity,.75f);Override(binding.settings.fogPower,.65f);Override(binding.settings.fogZero,0f);
            Override(binding.settings.fogColorStart,new Color(.248f,.301f,.330f,0f));Override(binding.settings.fogColorMid,new Color(.297f,.362f,.396f,.45f));Override(binding.settings.fogColorEnd,new Color(.344f,.426f,.470f,.85f));Override(binding.settings.skyboxStrength,1f);
            binding.settings.fogHeightStart.overrideState=false;binding.settings.fogHeightEnd.overrideState=false;binding.settings.fogHeightIntensity.overrideState=false;
            // Sets the first fogOne before the volume exists, so that call skips the
            // settings-changed dispatch.
            binding.profile.settings.Add(binding.settings);UpdateFarClip(binding);
            binding.volume=binding.root.AddComponent<PostProcessVolume>();binding.volume.sharedProfile=binding.profile;binding.volume.targetLayer=layer;binding.volume.isGlobal=true;
            // Global with zero blend distance, so position does not matter. Priority 10 and full
            // weight apply it over lower-priority volumes on the same layer.
            binding.volume.priority=10f;binding.volume.weight=1f;binding.volume.blendDistance=0f;
            binding.root.SetActive(true);bindings.Add(binding);
            Debug.Log("[Oathfall] Owned native fog preview binding camera="+camera.GetInstanceID()+" targetLayer="+layer.GetInstanceID()+" far="+binding.farClip+" one="+binding.settings.fogOne.value+" priority=10");
            }catch{Release(binding);throw;}
        }
        private static void UpdateFarClip(Binding binding)
        {
            // A far plane that is NaN, infinite, zero or negative leaves the previous fog
            // untouched.
            float far=binding.camera.farClipPlane;if(float.IsNaN(far)||float.IsInfinity(far)||far<=0)return;
            // Skips work when the far plane moved less than .01 and fogOne has already been set
            // once.
            if(Mathf.Abs(far-binding.farClip)<.01f && binding.settings.fogOne.overrideState)return;
            // Fog reaches fogOne at 900 units of a far plane. Far 1800 gives .5, far 500 clamps to
            // .999, and far 1000000 clamps up to .001.
            binding.farClip=far;Override(binding.settings.fogOne,Mathf.Clamp(900f/far,.001f,.999f));binding.profile.isDirty=true;
            if(binding.volume)PostProcessVolume.DispatchVolumeSettingsChangedEvent();
        }
        private static void Override(FloatParameter field,float value){field.value=value;field.overrideState=true;}
        private static void Override(ColorParameter field,Color value){field.value=value;field.overrideState=true;}
        private static void Release(Binding binding)
        {
            if(binding.root){binding.root.SetActive(false);Object.Destroy(binding.root);}
            // Empties the profile's settings list before destroying the settings and profile, then
            // nulls the references so later checks see a released binding.
            if(binding.profile)binding.profile.settings.Clear();
            if(binding.settings)Object.Destroy(binding.settings);
            if(binding.profile)Object.Destroy(binding.profile);
            binding.root=null;binding.volume=null;binding.settings=null;binding.profile=null;binding.camera=null;binding.layer=null;
        }
        private void ReleaseAll(){foreach(var binding in bindings)Release(binding);bindings.Clear();}
        /// <summary>
        /// Disabling releases all bindings. Discovery can rebuild them once the component is
        /// enabled again.
        /// </summary>
        private void OnDisable(){ReleaseAll();}
        private void OnDestroy(){ReleaseAll();}
    }
}
