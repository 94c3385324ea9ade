// Stand-in for UnityEngine's Component and Behaviour: a component sits on one GameObject and searches its siblings, children and parents for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Component : Object
    {
        GameObject owner;
        // Awake has run (the GameObject was active at least once since the component was added).
        internal bool awoken;

        internal void Attach(GameObject go)
        {
            owner = go;
            go.components.Add(this);
            if (this is MonoBehaviour mb) Lifecycle.Register(mb);
            OnAttached();
        }

        // Engine components (colliders, network identities, ...) register themselves here.
        internal virtual void OnAttached() { }

        // Called when the component is destroyed, after OnDestroy.
        internal virtual void OnDetached() { }

        // Called once before Awake would be, when the GameObject is first active with the component on it.
        internal virtual void OnAwake() { }

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        internal override string GetName() => owner is null ? base.GetName() : owner.name;

        internal override void SetName(string value)
        {
            if (owner is null) base.SetName(value);
            else owner.name = value;
        }

        public bool CompareTag(string tag) => owner.CompareTag(tag);

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed || destroying) return;
            destroying = true;
            Lifecycle.DestroyComponent(this);
        }

        internal void FinishDestroy()
        {
            owner?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (destroyed || !awoken || !gameObject.activeInHierarchy) return;
                if (value) Lifecycle.Enable(this);
                else Lifecycle.Disable(this);
            }
        }

        // Called as OnEnable/OnDisable would be, for engine behaviours that react to it.
        internal virtual void OnEnabled() { }

        internal virtual void OnDisabled() { }

        public bool isActiveAndEnabled => enabledFlag && awoken && !destroyed && gameObject.activeInHierarchy;
    }

    // Finds components on one GameObject, down its children or up its parents, as Unity's GetComponent family does.
    internal static class ComponentSearch
    {
        internal static T First<T>(GameObject go)
        {
            foreach (var c in go.components)
                if (c is T t) return t;
            return default;
        }

        internal static IEnumerable<T> All<T>(GameObject go) => go.components.OfType<T>().ToList();

        // Depth first over the GameObject and its children; inactive GameObjects (and what is under them) count only when asked for.
        internal static IEnumerable<T> InChildren<T>(GameObject go, bool includeInactive)
        {
            var results = new List<T>();
            Walk(go.transform, includeInactive, c => { if (c is T t) results.Add(t); });
            return results;
        }

        static void Walk(Transform t, bool includeInactive, Action<Component> visit)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components.ToList()) visit(c);
            foreach (var child in t.children.ToList()) Walk(child, includeInactive, visit);
        }

        internal static IEnumerable<T> InParent<T>(GameObject go, bool includeInactive)
        {
            var results = new List<T>();
            for (var t = go.transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    results.AddRange(t.gameObject.components.OfType<T>());
            return results;
        }

    }
}
