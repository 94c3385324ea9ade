/*
 * Feeds the crimson and amber boss-shrine spawn cards that are already loaded through
 * MoreMountains' own private card-discovery callback. That plugin then caches them, and the cards'
 * selection weights stay unchanged. It throws outside the pantheon_oathfall scene and returns
 * quietly when MoreMountains is not installed. Otherwise it requires version 1.2.2, the expected
 * plugin type and an exact SHA-256 match of the plugin file before it reaches in by reflection.
 * Any mismatch throws instead of falling back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall
{
    // Official MoreMountains passive shrine discovery, applied only to the two pre-existing registered cards.
    internal static class OathfallMoreMountains
    {
        private const string Guid="example.MoreMountains";
        // SHA256 of MoreMountains-v1-2-2.dll from the current package.
        private const string VerifiedSha256 = "C1EF22FC28712DAF384D0368EA56C7E0A58D80A6F13222193833AD607C154785";
        internal static void Initialize()
        {
            if(SceneManager.GetActiveScene().name!="pantheon_oathfall")throw new InvalidOperationException("MoreMountains compatibility is scoped to actual Oathfall scene");
            PluginInfo info; if(!Chainloader.PluginInfos.TryGetValue(Guid,out info)){Debug.Log("OATHFALL MoreMountains absent; no compatibility initialization needed");return;}
            var plugin=info.Instance; if(!plugin||info.Metadata.Version!=new Version(1,2,2))throw new InvalidOperationException("Oathfall MoreMountains compatibility requires verified loaded1.2.2; found "+info.Metadata.Version);
            var type=plugin.GetType(); if(type.FullName!="MoreMountains.MoreMountainsPlugin")throw new InvalidOperationException("MoreMountains loaded plugin type changed");
            // Hashes the loaded plugin file on disk and strips BitConverter's dashes, giving
            // uppercase hex to compare with the constant.
            string digest; using(var stream=File.OpenRead(info.Location))using(var sha=SHA256.Create())digest=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
            if(digest!=VerifiedSha256)throw new InvalidOperationException("MoreMountains1.2.2 assembly differs from verified callback contract: "+digest);
            // Matches the private instance overload taking a DirectorCard and a ref float.
            var callback=type.GetMethod("SpawnCardSubscription",BindingFlags.NonPublic|BindingFlags.Instance,null,new[]{typeof(DirectorCard),typeof(float).MakeByRefType()},null);
            if(callback==null||callback.ReturnType!=typeof(void))throw new MissingMethodException("Verified MoreMountains card callback unavailable");
            var allCards=Resources.FindObjectsOfTypeAll<InteractableSpawnCard>(); if(allCards.Length>16384)throw new InvalidOperationException("Unexpected unbounded native spawn-card inventory");
            var contracts=new[]{new[]{"iscShrineBossCrimson","_crimsonSpawnCard"},new[]{"iscShrineBossAmber","_amberSpawnCard"}};
            foreach(var pair in contracts)
            {
                // Requires exactly one live card per name. Zero or several matches throw, as does
                // a card without a prefab.
                var cards=allCards.Where(card=>card && card.name==pair[0]).Distinct().ToArray();
                if(cards.Length!=1 || !cards[0].prefab)throw new InvalidOperationException("Expected exactly one existing registered MoreMountains card+prefab "+pair[0]+" actual="+cards.Length);
                var field=type.GetField(pair[1],BindingFlags.Static|BindingFlags.NonPublic);
                if(field==null||field.FieldType!=typeof(InteractableSpawnCard))throw new MissingFieldException("Verified MoreMountains cache contract changed: "+pair[1]);
                // Invoke writes a ref argument back into the args array, so args[1] holds the
                // callback's weight afterwards. The DirectorCard is a throwaway with weight 0.
                var card=cards[0]; var args=new object[]{new DirectorCard{spawnCard=card,selectionWeight=0},0f};
                try{callback.Invoke(plugin,args);}catch(TargetInvocationException error){throw new InvalidOperationException("MoreMountains native card-discovery callback failed",error.InnerException??error);}
                // Succeeds only if the plugin's static cache now points at this exact card and the
                // ref weight is still 0.
                if(field.GetValue(null)!=card || (float)args[1]!=0f)throw new InvalidOperationException("MoreMountains callback did not retain exact registered card without weight change: "+pair[0]);
                Debug.Log("OATHFALL MoreMountains initialized exact existing card="+card.name+" prefab="+card.prefab.name+" instanceId="+card.GetInstanceID()+" callback=SpawnCardSubscription weightUnchanged=True poolWrites=False version="+info.Metadata.Version+" assemblySha256="+digest);
            }
        }
    }
}
