// Stand-in for R2API's PrefabAPI: a clone made from a prefab is kept, inactive, as a new prefab.
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        // Clones live under this inactive object, so they wake up only when instantiated from.
        static GameObject holder;

        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("PrefabAPI clones");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            var clone = Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }

        // A networked prefab needs an identity to be spawned by the server.
        static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!prefab.GetComponent<NetworkIdentity>()) prefab.AddComponent<NetworkIdentity>();
            if (!HostContent.networkedObjectPrefabs.Contains(prefab)) HostContent.networkedObjectPrefabs.Add(prefab);
        }
    }
}
