/*
 * Loads the embedded asset bundle into the shared MainAssetBundle on the first call. On every call
 * it reads the embedded sound bank into memory and registers it with SoundAPI.
 */
using R2API;
using R2API.ContentManagement;
using R2API.Networking;
using R2API.Networking.Interfaces;
using System.Reflection;
using UnityEngine;

namespace Pantheon
{
    internal class Assets
    {
        public static AssetBundle MainAssetBundle;

        public static void PopulateAssets()
        {
            if (MainAssetBundle == null)
                using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.pantheonassets"))
                    MainAssetBundle = AssetBundle.LoadFromStream(assetStream);

            // This part has no guard, so each call to PopulateAssets adds the bank's bytes to
            // SoundBanks again.
            using (var soundStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Pantheon.bnk"))
            {
                var data = new byte[soundStream.Length];
                soundStream.Read(data, 0, data.Length);
                SoundAPI.SoundBanks.Add(data);
            }
        }

    }
}
