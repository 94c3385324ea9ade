// Stand-in for UnityEngine's Resources and AssetBundle: finds loaded objects; an asset bundle holds no game asset, so a load hands out a blank object named after the asset.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        // Every loaded object of the type, in scenes or not, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveObjects(type).ToArray();
    }

    public sealed partial class AssetBundle : Object
    {
        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            return new AssetBundle();
        }

        public T LoadAsset<T>(string name) where T : Object => (T)BlankAssets.Create(typeof(T), name);
    }
}
