// Stand-in for UnityEngine's GameObject: holds its components and Transform, is active or not, belongs to a scene; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        // The scene a root object belongs to; children take their root's.
        internal Scene ownScene;
        // A prefab-like asset (Addressables load, prefab made in code): in no scene, not found by FindObjectsOfType.
        internal bool isPrefabAsset;
        Transform transformComponent;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(typeof(Transform), name, true) { }

        public GameObject(string name, params Type[] components)
            : this(components != null && components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), name, true)
        {
            if (components == null) return;
            foreach (var type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        // The transform type comes first so that no call meant for (name, components) can land here.
        internal GameObject(Type transformType, string name, bool inActiveScene)
        {
            this.name = name;
            transformComponent = (Transform)Activator.CreateInstance(transformType, true);
            transformComponent.Attach(this);
            if (inActiveScene) SceneManager.AddRoot(this, SceneManager.GetActiveScene());
            else isPrefabAsset = true;
        }

        // A new inactive prefab-like GameObject outside every scene (what a game asset load hands out).
        internal static GameObject NewPrefab(string name)
        {
            var go = new GameObject(typeof(Transform), name, false);
            go.activeSelfFlag = false;
            return go;
        }

        public Transform transform => transformComponent;

        public int layer { get; set; }

        /// <summary>
        /// Any string is stored here, while Unity throws a UnityException when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// This is a plain string compare that gives false for an undefined tag, whereas Unity
        /// reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public Scene scene
        {
            get
            {
                var root = transformComponent.root.gameObject;
                return root.isPrefabAsset ? default : root.ownScene;
            }
        }

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfFlag) return false;
                var parent = transformComponent.parent;
                return parent is null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed GameObject this returns quietly, where Unity throws a
            // MissingReferenceException.
            if (destroyed || activeSelfFlag == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) Lifecycle.HierarchyActiveChanged(this, isActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // A destroyed GameObject gives null here, whereas Unity throws a
            // MissingReferenceException.
            if (destroyed) return null;
            if (componentType == typeof(Transform) || componentType == typeof(RectTransform)) return null;
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            if (activeInHierarchy) Lifecycle.Activate(component);
            return component;
        }

        public T GetComponent<T>() => ComponentSearch.First<T>(this);

        public T[] GetComponents<T>() => ComponentSearch.All<T>(this).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => ComponentSearch.InChildren<T>(this, includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentSearch.InChildren<T>(this, includeInactive).ToArray();

        public T GetComponentInParent<T>() => ComponentSearch.InParent<T>(this, false).FirstOrDefault();

        // The first active GameObject in a loaded scene with this name, or, for a path "a/b", the child b of a root a.
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name[0] == '/';
            string path = rooted ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var scene in SceneManager.LoadedScenes())
                foreach (var root in scene.GetRootGameObjects())
                {
                    if (slash >= 0 || rooted)
                    {
                        if (root.name != first || !root.activeInHierarchy) continue;
                        if (slash < 0) return root;
                        var found = root.transform.Find(path.Substring(slash + 1));
                        if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                        continue;
                    }
                    var match = Find(root.transform, name);
                    if (match != null) return match;
                }
            return null;
        }

        static GameObject Find(Transform t, string name)
        {
            if (!t.gameObject.activeInHierarchy) return null;
            if (t.name == name) return t.gameObject;
            foreach (var child in t.children)
            {
                var match = Find(child, name);
                if (match != null) return match;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Primitives.Build(go, type);
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed || destroying) return;
            destroying = true;
            Lifecycle.DestroyGameObject(this);
        }

        // Marks this GameObject itself destroyed once its components and children are gone.
        internal void FinishDestroy() => base.DestroyNow();
    }
}
