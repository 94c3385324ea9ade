// Stand-in for UnityEngine's Transform and RectTransform: keeps a real hierarchy with local and world position, rotation and scale; nothing is rendered.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        internal Transform() { }

        // Links a new child without the world-pose and activation work of SetParent (used while a copy is built).
        internal void AdoptChild(Transform child)
        {
            child.parentTransform = this;
            children.Add(child);
        }

        public Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = value;
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPositionValue : parentTransform.TransformPoint(localPositionValue);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotationValue.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        // The world scale, ignoring the skew a rotated non-uniform parent would add.
        public Vector3 lossyScale => parentTransform is null ? localScaleValue : Vector3.Scale(parentTransform.lossyScale, localScaleValue);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // Local space of this transform to its parent's space.
        Vector3 LocalToParent(Vector3 point) => localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, point);

        Vector3 ParentToLocal(Vector3 point) => Divide(Quaternion.Inverse(localRotationValue) * (point - localPositionValue), localScaleValue);

        static Vector3 Divide(Vector3 v, Vector3 scale)
            => new Vector3(scale.x == 0f ? 0f : v.x / scale.x, scale.y == 0f ? 0f : v.y / scale.y, scale.z == 0f ? 0f : v.z / scale.z);

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = LocalToParent(position);
            return parentTransform is null ? p : parentTransform.TransformPoint(p);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
            => ParentToLocal(parentTransform is null ? position : parentTransform.InverseTransformPoint(position));

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector)
        {
            var v = localRotationValue * Vector3.Scale(localScaleValue, vector);
            return parentTransform is null ? v : parentTransform.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var v = parentTransform is null ? vector : parentTransform.InverseTransformVector(vector);
            return Divide(Quaternion.Inverse(localRotationValue) * v, localScaleValue);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var direction = worldPosition - position;
            if (direction.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(direction, worldUp);
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is null ? parentTransform is null : ReferenceEquals(parent, parentTransform)) return;
            if (!(parent is null) && (ReferenceEquals(parent, this) || parent.IsChildOf(this)))
            {
                Debug.LogError("Cannot set the parent of '" + name + "' to itself or one of its children.");
                return;
            }
            var go = gameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            var oldRoot = root.gameObject;

            if (parentTransform is null) SceneManager.RemoveRoot(go);
            else parentTransform.children.Remove(this);
            parentTransform = parent;
            if (parent is null)
            {
                // A root keeps the scene it was in; one taken out of a prefab-like asset goes to the active scene.
                bool fromPrefab = oldRoot.isPrefabAsset;
                go.isPrefabAsset = false;
                SceneManager.AddRoot(go, fromPrefab || !oldRoot.ownScene.IsValid() ? SceneManager.GetActiveScene() : oldRoot.ownScene);
            }
            else parent.children.Add(this);

            if (worldPositionStays)
            {
                localRotationValue = parent is null ? worldRotation : Quaternion.Inverse(parent.rotation) * worldRotation;
                localScaleValue = parent is null ? worldScale : Divide(worldScale, parent.lossyScale);
                localPositionValue = parent is null ? worldPosition : parent.InverseTransformPoint(worldPosition);
            }
            bool isActive = go.activeInHierarchy;
            if (wasActive != isActive) Lifecycle.HierarchyActiveChanged(go, isActive);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (!(t.parentTransform is null)) t = t.parentTransform;
                return t;
            }
        }

        public int childCount => children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here; Unity throws a
        /// UnityException for a child index out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; !(t is null); t = t.parentTransform)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // A child by name, or by a path of child names "a/b/c"; inactive children count.
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var child in t.children)
                    if (child.name == part) { next = child; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public int GetSiblingIndex() => parentTransform is null ? SceneManager.RootIndex(gameObject) : parentTransform.children.IndexOf(this);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public partial class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// This maps straight onto localPosition: anchors, pivot and sizeDelta are only stored and
        /// never applied, whereas in Unity anchoredPosition is measured from the anchor reference
        /// point and changes with them.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }
}
