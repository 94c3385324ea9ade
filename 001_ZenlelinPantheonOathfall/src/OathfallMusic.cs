/*
 * Tracks which SceneDef and music-track pair this mod assigned, and reports how the running music
 * compares with it. Assign validates the registered Oathfall scene and the muSong14/muSong23 pair,
 * then writes them onto the scene. ClearOwnedReferences undoes only the writes that are still in
 * place. The read-only properties are diagnostics. They read MusicController's private current
 * track by reflection and expect the boss track while the teleporter is not idle, and the main
 * track otherwise.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    // Native music references only: no Wwise context, music, sound effects, playback, or soundbank ownership.
    internal static class OathfallMusic
    {
        internal const string MainKey="RoR2/Base/Common/MusicTrackDefs/muSong14.asset", BossKey="RoR2/Base/Common/MusicTrackDefs/muSong23.asset";
        /// <summary>
        /// Resolved once. If the field is missing it stays null, and the native-track properties
        /// then report "none" and 0 instead of throwing.
        /// </summary>
        private static readonly FieldInfo currentTrackField=typeof(MusicController).GetField("_currentTrack",BindingFlags.Instance|BindingFlags.NonPublic);
        private static SceneDef ownedScene; private static MusicTrackDef ownedMain, ownedBoss;
        /// <summary>
        /// Ready also fails if something later replaced the scene's tracks, not only when
        /// references are missing.
        /// </summary>
        internal static bool Ready{get{return ownedScene&&ownedMain&&ownedBoss&&ownedScene.mainTrack==ownedMain&&ownedScene.bossTrack==ownedBoss;}}
        internal static string MainName{get{return ownedMain?ownedMain.cachedName:"none";}} internal static string BossName{get{return ownedBoss?ownedBoss.cachedName:"none";}}
        internal static int MainInstanceId{get{return ownedMain?ownedMain.GetInstanceID():0;}} internal static int BossInstanceId{get{return ownedBoss?ownedBoss.GetInstanceID():0;}}
        internal static int MainCatalogIndex{get{return ownedMain?(int)ownedMain.catalogIndex:-1;}} internal static int BossCatalogIndex{get{return ownedBoss?(int)ownedBoss.catalogIndex:-1;}}
        internal static bool NativeTrackReadable{get{return currentTrackField!=null;}}
        private static MusicTrackDef NativeTrack{get{return MusicController.Instance&&currentTrackField!=null?currentTrackField.GetValue(MusicController.Instance) as MusicTrackDef:null;}}
        internal static string NativeTrackName{get{return NativeTrack?NativeTrack.cachedName:"none";}} internal static int NativeTrackInstanceId{get{return NativeTrack?NativeTrack.GetInstanceID():0;}}
        internal static bool NativeSceneMatches{get{return ownedScene&&SceneCatalog.mostRecentSceneDef==ownedScene;}}
        internal static bool TeleporterPhase{get{return TeleporterInteraction.instance&&!TeleporterInteraction.instance.isIdle;}}
        internal static string ExpectedTrackName{get{return !NativeSceneMatches?"other-scene":(TeleporterPhase?BossName:MainName);}}
        /// <summary>
        /// False whenever the current scene is not the owned one, so other stages never count as a
        /// mismatch against Oathfall's tracks.
        /// </summary>
        internal static bool NativeTrackMatchesPhase{get{return Ready&&NativeSceneMatches&&NativeTrackReadable && NativeTrack==(TeleporterPhase?ownedBoss:ownedMain);}}
        internal static string Status{get{return "ready="+Ready+" sceneMatches="+NativeSceneMatches+" main="+MainName+"#"+MainInstanceId+"/catalog"+MainCatalogIndex+" boss="+BossName+"#"+BossInstanceId+"/catalog"+BossCatalogIndex+" teleporterPhase="+TeleporterPhase+" expected="+ExpectedTrackName+" nativeReadable="+NativeTrackReadable+" current="+NativeTrackName+"#"+NativeTrackInstanceId+" phaseMatches="+NativeTrackMatchesPhase;}}

        internal static void Assign(SceneDef scene, MusicTrackDef main, MusicTrackDef boss)
        {
            // Only the registered Oathfall SceneDef is accepted, so the owned scene is always that
            // one object.
            if(!scene||scene!=OathfallPlugin.Scene||scene.cachedName!="pantheon_oathfall")throw new ArgumentException("Oathfall music requires its registered owned SceneDef");
            if(!main||!boss||main==boss||main.cachedName!="muSong14"||boss.cachedName!="muSong23")throw new ArgumentException("Oathfall music requires the verified complete native Sky Meadow pair");
            // Assigning again for the same scene is allowed and refreshes the tracks. A different
            // scene is rejected while one is owned.
            if(ownedScene&&ownedScene!=scene)throw new InvalidOperationException("Oathfall music is already owned by another SceneDef");
            ownedScene=scene; ownedMain=main; ownedBoss=boss; scene.mainTrack=main; scene.bossTrack=boss;
            Debug.Log("OATHFALL native music pair assigned "+Status+" ownPlayback=False ownSoundbank=False");
        }

        internal static void ClearOwnedReferences()
        {
            if(ownedScene)
            {
                // Nulls a scene track only when it still points at the owned one, so tracks set by
                // other code are left alone.
                if(ownedScene.mainTrack==ownedMain)ownedScene.mainTrack=null;
                if(ownedScene.bossTrack==ownedBoss)ownedScene.bossTrack=null;
            }
            ownedScene=null; ownedMain=null; ownedBoss=null;
        }
    }
}
