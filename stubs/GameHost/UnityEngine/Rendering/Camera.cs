// Stand-in for UnityEngine's Camera: keeps its settings and projects points from its transform and projection; Render draws nothing.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        // The camera whose Render is running (set while its callbacks run), else null.
        public static Camera current { get; private set; }

        // The first enabled camera tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        float? _aspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; }
        public RenderTexture targetTexture { get; set; }
        // The game's cameras render deferred.
        public RenderingPath renderingPath { get; set; } = RenderingPath.DeferredShading;
        public bool allowHDR { get; set; } = true;
        public bool forceIntoRenderTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; }
        public TransparencySortMode transparencySortMode { get; }
        public Vector3 transparencySortAxis { get; } = new Vector3(0f, 0f, 1f);
        public CameraType cameraType { get; } = CameraType.Game;
        public int targetDisplay { get; }

        // The viewport, in parts of the target (0..1).
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // Every path is available with no graphics device to fall back from.
        public RenderingPath actualRenderingPath => renderingPath;

        int TargetWidth => targetTexture ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture ? targetTexture.height : Screen.height;

        public Rect pixelRect => new Rect(rect.x * TargetWidth, rect.y * TargetHeight, rect.width * TargetWidth, rect.height * TargetHeight);
        public int pixelWidth => (int)Math.Round(pixelRect.width);
        public int pixelHeight => (int)Math.Round(pixelRect.height);

        // Width over height of the viewport unless set.
        public float aspect
        {
            get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => _aspect = value;
        }

        // Projection to clip space (x, y, z in -1..1, camera looking down -z), perspective or orthographic.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect);
                    m.m11 = 1f / orthographicSize;
                    m.m22 = -2f / (f - n);
                    m.m23 = -(f + n) / (f - n);
                    m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                    m.m00 = cot / aspect;
                    m.m11 = cot;
                    m.m22 = -(f + n) / (f - n);
                    m.m23 = -2f * f * n / (f - n);
                    m.m32 = -1f;
                }
                return m;
            }
        }

        // x, y: 0..1 across the viewport; z: distance in front of the camera along its view direction.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : local.z * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            if (halfHeight == 0f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + 0.5f * local.x / (halfHeight * aspect), 0.5f + 0.5f * local.y / halfHeight, local.z);
        }

        // Takes over the other camera's settings, place and layer.
        public void CopyFrom(Camera other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            targetTexture = other.targetTexture; renderingPath = other.renderingPath;
            allowHDR = other.allowHDR; forceIntoRenderTexture = other.forceIntoRenderTexture; stereoTargetEye = other.stereoTargetEye;
            rect = other.rect; _aspect = other._aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // No command buffers are ever attached here.
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => Array.Empty<CommandBuffer>();

        // A render with nothing drawn: the culling and render callbacks run (static ones, then the camera's own scripts).
        public void Render()
        {
            var previous = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                SendToScripts("OnPreCull");
                onPreRender?.Invoke(this);
                SendToScripts("OnPreRender");
                onPostRender?.Invoke(this);
                SendToScripts("OnPostRender");
            }
            finally
            {
                current = previous;
            }
        }

        void SendToScripts(string message)
        {
            foreach (var script in GetComponents<MonoBehaviour>())
            {
                if (!script || !script.isActiveAndEnabled) continue;
                for (var type = script.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method == null) continue;
                    method.Invoke(script, null);
                    break;
                }
            }
        }
    }
}
