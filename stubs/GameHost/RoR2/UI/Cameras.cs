// Stand-in for the game's player cameras: a rig per local user follows the user's body (or an override provider) with a scene camera; nothing is rendered, and the scene camera's render callbacks raise the global camera events when called.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    /// <summary>Something that can take over a camera rig.</summary>
    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    /// <summary>A local user's view: the scene camera follows the target body from behind, unless an override provider sets the state.</summary>
    public partial class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();

        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;
        internal Camera uiCam;
        public Camera skyboxCam;
        public LocalUser localUserViewer;
        public CharacterBody targetBody;

        private ICameraStateProvider overrideCam;

        public NetworkUser viewer => localUserViewer != null ? localUserViewer.currentNetworkUser : null;

        public bool hasOverride => overrideCam != null;

        /// <summary>Where the camera sits relative to the body it follows.</summary>
        static readonly Vector3 FollowOffset = new Vector3(0f, 2f, -6f);
        const float DefaultFov = 60f;

        internal static CameraRigController Create(LocalUser user)
        {
            var rigObject = new GameObject("CameraRig");
            var rig = rigObject.AddComponent<CameraRigController>();
            rig.localUserViewer = user;
            var scene = new GameObject("SceneCamera");
            scene.transform.SetParent(rigObject.transform, false);
            rig.sceneCam = scene.AddComponent<Camera>();
            scene.AddComponent<SceneCamera>();
            scene.AddComponent<CameraResolutionScaler>();
            scene.AddComponent<AkAudioListener>();
            var ui = new GameObject("UICamera");
            ui.transform.SetParent(rigObject.transform, false);
            rig.uiCam = ui.AddComponent<Camera>();
            return rig;
        }

        void OnEnable() => instances.Add(this);

        void OnDisable() => instances.Remove(this);

        public bool IsOverrideCam(ICameraStateProvider cameraStateProvider) => overrideCam == cameraStateProvider;

        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            overrideCam = newOverrideCam;
        }

        void LateUpdate()
        {
            if (localUserViewer != null) targetBody = localUserViewer.cachedBody;
            var state = new CameraState { position = transform.position, rotation = transform.rotation, fov = DefaultFov };
            if (overrideCam != null && !(overrideCam is UnityEngine.Object o && !o)) overrideCam.GetCameraState(this, ref state);
            else if (targetBody)
            {
                Quaternion facing = targetBody.inputBank ? Quaternion.LookRotation(targetBody.inputBank.aimDirection) : targetBody.transform.rotation;
                state.rotation = facing;
                state.position = targetBody.corePosition + facing * FollowOffset;
            }
            transform.SetPositionAndRotation(state.position, state.rotation);
            if (sceneCam)
            {
                sceneCam.transform.SetPositionAndRotation(state.position, state.rotation);
                sceneCam.fieldOfView = state.fov;
            }
            Indicator.UpdateAll(sceneCam, uiCam);
        }

        /// <summary>The aim ray as the camera sees it: from the camera when the body is the one it follows, with the extra distance from camera to body.</summary>
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            extraRaycastDistance = 0f;
            foreach (CameraRigController rig in instances)
            {
                if (!rig.targetBody || rig.targetBody.gameObject != target || !rig.sceneCam) continue;
                Vector3 cameraPosition = rig.sceneCam.transform.position;
                extraRaycastDistance = Vector3.Dot(originalAimRay.origin - cameraPosition, originalAimRay.direction);
                return new Ray(cameraPosition, originalAimRay.direction);
            }
            return originalAimRay;
        }
    }

    /// <summary>The camera of a rig; its render callbacks raise the global camera events.</summary>
    public partial class SceneCamera : MonoBehaviour
    {
        public delegate void SceneCameraDelegate(SceneCamera sceneCamera);

        public static event SceneCameraDelegate onSceneCameraPreCull;
        public static event SceneCameraDelegate onSceneCameraPreRender;
        public static event SceneCameraDelegate onSceneCameraPostRender;

        public Camera camera { get; private set; }
        public CameraRigController cameraRigController { get; private set; }

        void Awake()
        {
            camera = GetComponent<Camera>();
            cameraRigController = GetComponentInParent<CameraRigController>();
        }

        private void OnPreCull() => onSceneCameraPreCull?.Invoke(this);

        private void OnPreRender() => onSceneCameraPreRender?.Invoke(this);

        private void OnPostRender() => onSceneCameraPostRender?.Invoke(this);
    }

    /// <summary>Renders the scene camera at a fraction of the screen's resolution; the stand-in renders nothing and keeps full scale.</summary>
    public partial class CameraResolutionScaler : MonoBehaviour
    {
        float resolutionScale = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPreRender()
        {
            resolutionScale = Mathf.Clamp01(resolutionScale);
        }
    }

    /// <summary>How the camera frames a body: its pivot and the aim modes its states hold (the stand-in's camera does not change with them).</summary>
    public partial class CameraTargetParams : MonoBehaviour
    {
        public enum AimType
        {
            Standard,
            Aura
        }

        /// <summary>An aim mode held until disposed.</summary>
        public partial class AimRequest : IDisposable
        {
            readonly CameraTargetParams owner;

            internal AimRequest(CameraTargetParams owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                if (owner) owner.aimRequests.Remove(this);
            }
        }

        public Transform cameraPivotTransform;

        readonly List<AimRequest> aimRequests = new List<AimRequest>();

        public AimRequest RequestAimType(AimType aimType)
        {
            var request = new AimRequest(this);
            aimRequests.Add(request);
            return request;
        }
    }

    /// <summary>A marker shown over a target while active; an instance of the visualizer prefab follows the target.</summary>
    public partial class Indicator
    {
        static readonly List<Indicator> instances = new List<Indicator>();

        readonly GameObject owner;
        readonly GameObject visualizerPrefab;
        public Transform targetTransform;
        protected GameObject visualizerInstance;
        bool isActive;

        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
            this.owner = owner;
            this.visualizerPrefab = visualizerPrefab;
        }

        public bool active
        {
            get => isActive;
            set
            {
                if (isActive == value) return;
                isActive = value;
                if (value) instances.Add(this);
                else
                {
                    instances.Remove(this);
                    if (visualizerInstance) UnityEngine.Object.Destroy(visualizerInstance);
                    visualizerInstance = null;
                }
            }
        }

        protected void SetVisible(bool visible)
        {
            if (visualizerInstance) visualizerInstance.SetActive(visible);
        }

        /// <summary>Makes sure the visualizer exists.</summary>
        public virtual void UpdateVisualizer()
        {
            if (!visualizerInstance && visualizerPrefab) visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab);
        }

        /// <summary>Puts the visualizer on the target.</summary>
        public virtual void PositionForUI(Camera sceneCamera, Camera uiCamera)
        {
            if (!visualizerInstance || !targetTransform) return;
            SetVisible(true);
            visualizerInstance.transform.position = targetTransform.position;
        }

        internal static void UpdateAll(Camera sceneCamera, Camera uiCamera)
        {
            foreach (Indicator indicator in instances.ToArray())
            {
                if (!indicator.owner) { indicator.active = false; continue; }
                indicator.UpdateVisualizer();
                indicator.PositionForUI(sceneCamera, uiCamera);
            }
        }
    }
}
