// Stand-in for UnityEngine's Object: names, instance ids, the destroyed-is-null test, Destroy/Instantiate and the object finders over live objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextInstanceId;
        // Every object that exists and is not destroyed, in creation order (FindObjectsOfType, Resources.FindObjectsOfTypeAll).
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();

        int instanceId;
        string objectName = "";
        internal bool destroyed;
        // DestroyNow is under way (its OnDisable/OnDestroy messages are running).
        internal bool destroying;

        public Object()
        {
            instanceId = ++nextInstanceId;
            Live[instanceId] = this;
        }

        // A field-for-field copy under a new instance id (Instantiate of an asset).
        internal Object CloneShallow()
        {
            var clone = (Object)MemberwiseClone();
            clone.instanceId = ++nextInstanceId;
            clone.destroyed = clone.destroying = false;
            Live[clone.instanceId] = clone;
            return clone;
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && destroyed;
        }

        public override int GetHashCode() => instanceId;

        // A destroyed object compares equal to null, as in Unity; two live objects are equal only when they are the same one.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;

        // Marks the object destroyed and drops it from the live set; GameObject and Component add their lifecycle on top.
        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(instanceId);
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            HostLoop.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            SceneManagement.SceneManager.MoveToDontDestroyOnLoad(go);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
                return ObjectCloner.CloneHierarchy(original, parent, worldPositionStays, position, rotation);
            return ObjectCloner.CloneAsset(original);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => LiveSceneObjects(typeof(T)).Cast<T>().ToArray();

        // Objects of the type that live in a scene (not prefab-like assets); components and GameObjects must be active (and behaviours enabled).
        static IEnumerable<Object> LiveSceneObjects(Type type)
        {
            foreach (var obj in LiveObjects(type))
            {
                GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
                if (go is null)
                {
                    yield return obj;
                    continue;
                }
                if (go.transform.root.gameObject.isPrefabAsset || !go.activeInHierarchy) continue;
                if (obj is Behaviour b && !b.enabled) continue;
                yield return obj;
            }
        }

        // Every live object of the type, in creation order.
        internal static IEnumerable<Object> LiveObjects(Type type)
        {
            return Live.Values.Where(o => type.IsInstanceOfType(o) && !o.destroyed).ToList();
        }
    }
}
