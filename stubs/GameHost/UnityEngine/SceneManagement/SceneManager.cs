// Stand-in for UnityEngine.SceneManagement: scenes are created, loaded, unloaded and made active by name, with their events; a loaded scene starts empty (no scene asset is here).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public partial struct Scene : IEquatable<Scene>
    {
        internal readonly int handleValue;

        internal Scene(int handle) => handleValue = handle;

        internal SceneManager.SceneData Data => SceneManager.DataOf(handleValue);

        public int handle => handleValue;

        public string name => Data?.name;

        public bool isLoaded => Data != null && Data.isLoaded;

        public bool IsValid() => Data != null && !Data.unloaded;

        /// <summary>
        /// A handle with no scene gives an empty array here, and so does a scene that has been
        /// unloaded, since Unload clears its roots; Unity throws ArgumentException for a scene that
        /// is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => Data == null ? new GameObject[0] : Data.roots.Where(g => g).ToArray();

        public bool Equals(Scene other) => handleValue == other.handleValue;

        public override bool Equals(object other) => other is Scene s && Equals(s);

        public override int GetHashCode() => handleValue;

        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;

        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
    }

    public static partial class SceneManager
    {
        internal sealed class SceneData
        {
            internal int handle;
            internal string name;
            internal bool isLoaded, unloaded;
            internal readonly List<GameObject> roots = new List<GameObject>();
        }

        const string DontDestroyOnLoadName = "DontDestroyOnLoad";
        static readonly Dictionary<int, SceneData> scenes = new Dictionary<int, SceneData>();
        // Loaded scenes in load order (the DontDestroyOnLoad scene is not among them, as in Unity).
        static readonly List<SceneData> loaded = new List<SceneData>();
        static SceneData active, dontDestroyOnLoad;
        static int nextHandle;
        static readonly List<AsyncOperation> pending = new List<AsyncOperation>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() => Reset();

        internal static SceneData DataOf(int handle) => scenes.TryGetValue(handle, out var data) ? data : null;

        static SceneData NewScene(string name)
        {
            var data = new SceneData { handle = ++nextHandle, name = name, isLoaded = true };
            scenes[data.handle] = data;
            return data;
        }

        // Every scene, object and event handler is dropped; one empty untitled scene is active again.
        internal static void Reset()
        {
            scenes.Clear();
            loaded.Clear();
            pending.Clear();
            dontDestroyOnLoad = null;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
            active = NewScene("");
            loaded.Add(active);
        }

        internal static IEnumerable<Scene> LoadedScenes()
        {
            var all = loaded.Select(d => new Scene(d.handle)).ToList();
            if (dontDestroyOnLoad != null) all.Add(new Scene(dontDestroyOnLoad.handle));
            return all;
        }

        public static int sceneCount => loaded.Count;

        public static Scene GetSceneAt(int index) => new Scene(loaded[index].handle);

        public static Scene GetActiveScene() => active == null ? default : new Scene(active.handle);

        public static Scene GetSceneByName(string name)
        {
            var data = loaded.FirstOrDefault(d => d.name == name);
            return data == null ? default : new Scene(data.handle);
        }

        public static Scene CreateScene(string sceneName)
        {
            if (loaded.Any(d => d.name == sceneName)) throw new ArgumentException("A scene named '" + sceneName + "' is already loaded.");
            var data = NewScene(sceneName);
            loaded.Add(data);
            return new Scene(data.handle);
        }

        public static bool SetActiveScene(Scene scene)
        {
            var data = scene.Data;
            if (data == null || !data.isLoaded || data == dontDestroyOnLoad) return false;
            if (data == active) return true;
            var previous = GetActiveScene();
            active = data;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var data = scene.Data;
            if (!go || data == null || !data.isLoaded) throw new ArgumentException("Invalid GameObject or scene for MoveGameObjectToScene.");
            if (go.transform.parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
            RemoveRoot(go);
            go.isPrefabAsset = false;
            AddRoot(go, scene);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            if (dontDestroyOnLoad == null)
            {
                dontDestroyOnLoad = NewScene(DontDestroyOnLoadName);
            }
            RemoveRoot(go);
            go.isPrefabAsset = false;
            AddRoot(go, new Scene(dontDestroyOnLoad.handle));
        }

        internal static void AddRoot(GameObject go, Scene scene)
        {
            var data = scene.Data ?? active;
            go.ownScene = new Scene(data.handle);
            if (!data.roots.Contains(go)) data.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go) => go.ownScene.Data?.roots.Remove(go);

        internal static int RootIndex(GameObject go) => go.ownScene.Data?.roots.IndexOf(go) ?? 0;

        // Loads an empty scene of that name at the start of the next frame (Single: after the loaded scenes are unloaded).
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // Any name queues a load, and the load makes an empty scene of that name; Unity
            // refuses a scene that is not in the build settings and returns null.
            var operation = new AsyncOperation(() => FinishLoad(sceneName, mode)) { isSceneLoad = true };
            pending.Add(operation);
            return operation;
        }

        // Unloads the scene at the start of the next frame; refused (null) for a scene that is not loaded or the last loaded one.
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var data = scene.Data;
            if (data == null || !data.isLoaded || data == dontDestroyOnLoad || loaded.Count(d => !d.unloaded) <= 1) return null;
            data.unloaded = true;
            var operation = new AsyncOperation(() => FinishUnload(data));
            pending.Add(operation);
            return operation;
        }

        // True while a scene load asked for has not finished.
        internal static bool SceneLoadPending => pending.Any(p => p.isSceneLoad && !p.isDone);

        // Called by the frame loop: the operations asked for before this frame finish now, in order.
        internal static void ProcessPendingOperations()
        {
            while (pending.Count > 0)
            {
                // A load with allowSceneActivation set to false is skipped, and the operations
                // queued after it still finish in this call; in Unity such a load holds back the
                // operations queued behind it until activation is allowed.
                var operation = pending.FirstOrDefault(p => p.ReadyToFinish);
                if (operation == null) return;
                pending.Remove(operation);
                operation.Finish();
            }
        }

        // Single: the new scene is active first (what the old scenes' OnDestroy creates lands in it), then the old scenes go.
        static void FinishLoad(string sceneName, LoadSceneMode mode)
        {
            var data = NewScene(sceneName);
            var scene = new Scene(data.handle);
            var previous = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                active = data;
                foreach (var old in loaded.ToList()) Unload(old);
            }
            loaded.Add(data);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(previous, scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        static void FinishUnload(SceneData data) => Unload(data);

        // Destroys the scene's objects and raises sceneUnloaded; another loaded scene becomes active if this one was.
        static void Unload(SceneData data)
        {
            if (!data.isLoaded) return;
            foreach (var root in data.roots.ToList())
                if (root) root.DestroyNow();
            data.roots.Clear();
            data.isLoaded = false;
            data.unloaded = true;
            loaded.Remove(data);
            if (active == data)
            {
                var previous = new Scene(data.handle);
                active = loaded.FirstOrDefault();
                if (active != null) activeSceneChanged?.Invoke(previous, new Scene(active.handle));
            }
            sceneUnloaded?.Invoke(new Scene(data.handle));
        }
    }
}

namespace UnityEngine
{
    // Stand-in for UnityEngine's AsyncOperation: a scene load or unload that finishes in a later frame.
    public partial class AsyncOperation
    {
        readonly Action work;
        bool done;
        bool activationAllowed = true;
        internal bool isSceneLoad;

        internal AsyncOperation(Action work) => this.work = work;

        public bool isDone => done;

        public bool allowSceneActivation
        {
            get => activationAllowed;
            set => activationAllowed = value;
        }

        internal bool ReadyToFinish => !done && activationAllowed;

        internal void Finish()
        {
            done = true;
            work?.Invoke();
        }
    }
}
