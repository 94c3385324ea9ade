// Stand-in for UnityEngine.AddressableAssets: a load hands out the game's own content for its key (RoR2.ContentManagement.Vanilla); any other asset is not here, so it loads as a blank object of the asked type named after its key (the same one for the same key).
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        static readonly Dictionary<(Type, string), Object> loaded = new Dictionary<(Type, string), Object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string name = key?.ToString() ?? "";
            var cacheKey = (typeof(TObject), name);
            if (!loaded.TryGetValue(cacheKey, out var asset) || !asset)
                loaded[cacheKey] = asset = BlankAssets.Create(typeof(TObject), name);
            var operation = new AssetOperation { result = asset, debugName = name, status = AsyncOperationStatus.Succeeded };
            return new AsyncOperationHandle<TObject>(operation);
        }

        // The game's own asset for this key (RoR2.ContentManagement.Vanilla).
        internal static void Provide<TObject>(string key, TObject asset) where TObject : Object => loaded[(typeof(TObject), key)] = asset;

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);

        // The handle stops being valid; the blank asset stays for other handles to the same key.
        public static void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid()) throw new InvalidOperationException("Attempting to use an invalid operation handle");
            handle.operation.released = true;
        }
    }
}
