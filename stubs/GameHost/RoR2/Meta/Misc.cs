// Stand-in for the game's small services: language strings (from the registered tokens), legacy resource paths (blank assets like any game asset), the network mod list, asset references and the loading flags.
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static partial class Language
    {
        /// <summary>The registered text of the token, or the token itself.</summary>
        public static string GetString(string token)
        {
            return token != null && HostContent.languageTokens.TryGetValue(token, out string text) ? text : token;
        }
    }

    public static partial class LegacyResourcesAPI
    {
        /// <summary>A game asset by its old resources path: like any game asset here, a blank object of the type named after the path.</summary>
        public static T Load<T>(string path) where T : Object
        {
            return Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
        }
    }

    /// <summary>The mods that peers must share, as "guid;version" entries.</summary>
    public static partial class NetworkModCompatibilityHelper
    {
        public static IEnumerable<string> networkModList { get; set; } = Enumerable.Empty<string>();
    }

    /// <summary>The meteor storm of the game's equipment; its effect prefabs are set where it is built.</summary>
    public partial class MeteorStormController : MonoBehaviour
    {
        public GameObject travelEffectPrefab;
        public GameObject impactEffectPrefab;
    }

    /// <summary>Finds the event system of a player's interface; the stand-in has none.</summary>
    public partial class MPEventSystemLocator : MonoBehaviour
    {
    }
}

namespace RoR2.ContentManagement
{
    public enum AsyncReferenceHandleUnloadType
    {
        AtAssetUnload,
        Preload
    }

    /// <summary>An asset given directly or by address; LoadAsync resolves it (the direct one first).</summary>
    public partial class AssetOrDirectReference<T> where T : Object
    {
        public AsyncReferenceHandleUnloadType unloadType;
        public bool loadOnAssigned;
        public AssetReference address;
        public T directRef;

        public bool IsDone { get; private set; }
        public T Result { get; private set; }

        public void LoadAsync()
        {
            if (directRef) Result = directRef;
            else if (address != null && !string.IsNullOrEmpty(address.AssetGUID)) Result = Addressables.LoadAssetAsync<T>(address.AssetGUID).WaitForCompletion();
            else Result = null;
            IsDone = true;
        }

        public void Reset(bool clearReferences)
        {
            Result = null;
            IsDone = false;
            if (!clearReferences) return;
            address = null;
            directRef = null;
        }
    }
}

namespace RoR2.AsyncManagement
{
    /// <summary>Tracks asset loads a scene waits on; the stand-in loads synchronously, so none is ever pending.</summary>
    public static partial class AssetAsyncDataInjection
    {
        private static bool SceneIsLoading;
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>An asset named by its key (the game's asset GUID).</summary>
    public partial class AssetReference
    {
        public string AssetGUID;
    }

    public partial class AssetReferenceGameObject : AssetReference
    {
    }
}
