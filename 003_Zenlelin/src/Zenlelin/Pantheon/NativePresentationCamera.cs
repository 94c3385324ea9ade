/*
 * Loads the game's main camera prefab and base post-processing profile through Addressables,
 * blocking until they are ready. Both are cached in static fields for later instances. The
 * supplied camera then gets its own PostProcessLayer, initialized with the prefab layer's
 * resources. A global volume carrying the profile on a matching layer and a directional key light
 * complete the setup. Dispose destroys only the volume and light objects; the components added to
 * the camera stay.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;

namespace Zenlelin.Pantheon;

/// <summary>Sets up a camera with the game's post-processing profile and a key light; disposing removes the added objects.</summary>
internal sealed class NativePresentationCamera : IDisposable
{
    internal const string ProfileAddress = "RoR2/Base/title/PostProcessing/ppRunBase.asset";
    static GameObject cameraPrefab;
    static PostProcessProfile baseProfile;
    readonly GameObject volumeObject, inspectionLight;

    internal NativePresentationCamera(Camera camera, bool isolateStageVolumes = false) {
        if (!cameraPrefab) cameraPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Core/Camera/Main Camera.prefab").WaitForCompletion();
        if (!baseProfile) baseProfile = Addressables.LoadAssetAsync<PostProcessProfile>(ProfileAddress).WaitForCompletion();
        PostProcessLayer sourceLayer = cameraPrefab.GetComponentInChildren<PostProcessLayer>(true);
        // Reads the prefab layer's non-public m_Resources field by reflection, because Init needs
        // that resources object.
        var resources = (PostProcessResources)typeof(PostProcessLayer).GetField("m_Resources",BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sourceLayer);
        if (!sourceLayer || !resources || !baseProfile)
            throw new InvalidOperationException("Native presentation camera resources missing");
        // The camera object stays inactive while the layer is added and configured, and is
        // reactivated at the end.
        camera.gameObject.SetActive(false);
        camera.allowHDR=true; camera.forceIntoRenderTexture=true; camera.enabled=false;
        var layer = camera.gameObject.AddComponent<PostProcessLayer>();
        // The volume mask sees only layer 31 when isolating stage volumes, otherwise layer 20. The
        // volume object below is placed on the same layer so the mask picks it up.
        layer.Init(resources); layer.volumeTrigger=camera.transform; layer.volumeLayer=1<<(isolateStageVolumes?31:20);
        layer.antialiasingMode=sourceLayer.antialiasingMode; layer.stopNaNPropagation=sourceLayer.stopNaNPropagation;
        volumeObject=new GameObject("PantheonNativePresentationProfile"); volumeObject.SetActive(false); volumeObject.layer=isolateStageVolumes?31:20;
        // Global at priority 100, so it applies everywhere the layer looks and ranks above
        // lower-priority volumes.
        var volume=volumeObject.AddComponent<PostProcessVolume>(); volume.isGlobal=true; volume.priority=100; volume.weight=1;
        volume.sharedProfile=baseProfile; volume.targetLayer=layer;
        volumeObject.SetActive(true);
        inspectionLight=new GameObject("PantheonInspectionKeyLight"); var light=inspectionLight.AddComponent<Light>();
        light.type=LightType.Directional; light.color=new Color(.92f,.96f,1); light.intensity=1.2f;
        light.shadows=LightShadows.None; inspectionLight.transform.rotation=Quaternion.Euler(40,-35,0);
        camera.gameObject.SetActive(true);
    }
    /// <summary>
    /// Creates an ARGB32 sRGB target with a 24-bit depth buffer. The caller owns and releases it.
    /// </summary>
    internal static RenderTexture Target(int width,int height) => new(width,height,24,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);
    public void Dispose() { if(volumeObject) { volumeObject.SetActive(false); UnityEngine.Object.Destroy(volumeObject); } if(inspectionLight) { inspectionLight.SetActive(false); UnityEngine.Object.Destroy(inspectionLight); } }
}
