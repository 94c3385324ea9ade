// Stand-in for Unity's script lifecycle: finds the Unity messages on a MonoBehaviour type by reflection and calls them in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        // The messages a MonoBehaviour type declares (any access level, own or inherited), found once per type.
        internal sealed class Messages
        {
            internal MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;
            internal int executionOrder;
        }

        static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();

        internal static Messages For(Type type)
        {
            if (messageCache.TryGetValue(type, out var m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), FixedUpdate = Find(type, "FixedUpdate"), LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
            };
            var order = (DefaultExecutionOrder)type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
            if (order != null) m.executionOrder = order.order;
            messageCache[type] = m;
            return m;
        }

        // A parameterless instance method of that name on the type or a base below MonoBehaviour.
        internal static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
            {
                var method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        // Calls a message; an exception is logged and the frame goes on, as in Unity. Returns what the message returned.
        internal static object Call(MonoBehaviour target, MethodInfo method)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            return null;
        }

        // Every MonoBehaviour that has not been destroyed, in update order.
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] behaviourSnapshot = Array.Empty<MonoBehaviour>();
        static bool snapshotStale;
        static long nextSequence;
        // Enabled behaviours that still wait for Start.
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();

        internal static void Register(MonoBehaviour b)
        {
            b.messages = For(b.GetType());
            b.updateSequence = ((long)b.messages.executionOrder << 32) + nextSequence++;
            int index = behaviours.Count;
            while (index > 0 && behaviours[index - 1].updateSequence > b.updateSequence) index--;
            behaviours.Insert(index, b);
            snapshotStale = true;
        }

        internal static MonoBehaviour[] Behaviours()
        {
            if (snapshotStale)
            {
                behaviourSnapshot = behaviours.ToArray();
                snapshotStale = false;
            }
            return behaviourSnapshot;
        }

        // Awake (once), then OnEnable when enabled; used when a component is added to, or its GameObject becomes, active.
        internal static void Activate(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                c.OnAwake();
                if (c is MonoBehaviour mb) Call(mb, mb.messages.Awake);
            }
            if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            if (c is Behaviour b && b.enabledFlag) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            b.OnEnabled();
            if (b is MonoBehaviour mb)
            {
                Call(mb, mb.messages.OnEnable);
                if (!mb.started && !pendingStart.Contains(mb)) pendingStart.Add(mb);
            }
        }

        internal static void Disable(Behaviour b)
        {
            b.OnDisabled();
            if (b is MonoBehaviour mb) Call(mb, mb.messages.OnDisable);
        }

        // Runs Start for the behaviours that are enabled and have not started; a Start that is a coroutine is started as one.
        internal static void RunPendingStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (var mb in batch)
                {
                    if (mb.started || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    var result = Call(mb, mb.messages.Start);
                    if (result is IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
                }
            }
        }

        // The GameObject went active or inactive in the hierarchy: its components and its children's follow.
        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            foreach (var c in go.components.ToList())
            {
                if (c.destroyed) continue;
                if (active) Activate(c);
                else if (c.awoken)
                {
                    if (c is Behaviour b && b.enabledFlag) Disable(b);
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
            foreach (var child in go.transform.children.ToList())
                if (child.gameObject.activeSelfFlag && !child.gameObject.destroyed) HierarchyActiveChanged(child.gameObject, active);
        }

        internal static void DestroyComponent(Component c)
        {
            var go = c.gameObject;
            if (c.awoken && go != null && go.activeInHierarchy && c is Behaviour b && b.enabledFlag) Disable(b);
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                if (c.awoken) Call(mb, mb.messages.OnDestroy);
                behaviours.Remove(mb);
                pendingStart.Remove(mb);
                snapshotStale = true;
            }
            c.OnDetached();
            c.FinishDestroy();
        }

        // OnDisable for everything active under the GameObject, then OnDestroy parent first, then the objects are gone.
        internal static void DestroyGameObject(GameObject go)
        {
            if (go.activeInHierarchy) HierarchyActiveChanged(go, false);
            var parent = go.transform.parent;
            if (parent != null) parent.children.Remove(go.transform);
            else SceneManagement.SceneManager.RemoveRoot(go);
            DestroyTree(go);
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToList())
            {
                if (c.destroyed) continue;
                if (c is MonoBehaviour mb)
                {
                    Coroutines.StopAll(mb);
                    if (c.awoken) Call(mb, mb.messages.OnDestroy);
                    behaviours.Remove(mb);
                    pendingStart.Remove(mb);
                    snapshotStale = true;
                }
                c.OnDetached();
                c.FinishDestroy();
            }
            foreach (var child in go.transform.children.ToList())
                if (!child.gameObject.destroyed) DestroyTree(child.gameObject);
            go.FinishDestroy();
        }

        internal static void Reset()
        {
            behaviours.Clear();
            behaviourSnapshot = Array.Empty<MonoBehaviour>();
            snapshotStale = false;
            pendingStart.Clear();
        }
    }
}
