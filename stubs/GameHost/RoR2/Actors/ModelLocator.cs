// Stand-in for the game's ModelLocator and ChildLocator: where a body's model is, and named children of a model.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    /// <summary>Points at a body's model; while autoUpdateModelTransform is on, the model base follows its parent every LateUpdate.</summary>
    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool autoUpdateModelTransform = true;
        /// <summary>Whether the model stays with the body when it dies, and outlives it (no ragdoll or corpse is made here).</summary>
        public bool dontReleaseModelOnDeath;
        public bool preserveModel;

        [SerializeField]
        Transform modelParentTransform;

        void Awake()
        {
            if (!modelParentTransform)
                modelParentTransform = transform;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            Transform model = modelBaseTransform ? modelBaseTransform : modelTransform;
            if (!autoUpdateModelTransform || !model || !modelParentTransform || model == modelParentTransform || model.parent == modelParentTransform)
                return;
            model.SetPositionAndRotation(modelParentTransform.position, modelParentTransform.rotation);
        }
    }

    /// <summary>Finds a model's children by the names they were registered under.</summary>
    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public partial struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField]
        NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public Transform FindChild(string childName)
        {
            foreach (NameTransformPair pair in transformPairs)
                if (pair.name == childName)
                    return pair.transform;
            return null;
        }
    }
}
