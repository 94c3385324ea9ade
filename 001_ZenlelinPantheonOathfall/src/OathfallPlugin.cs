/*
 * Registers a custom first stage and, when enabled, forces it as the first stage of a server-side
 * run. It also loads the base-game addressable assets the stage borrows and builds the whole scene
 * in code when a load is requested. Awake registers the SceneDef and network mod entries, detours
 * Run.PickNextStageScene and schedules asset loading for game load. BeginLoad steps BuildScene
 * through GuardedLoad under a permission callback; GuardedDirectors then waits for native loading
 * and preloads before activating the held-back directors and setting SceneReady. Any exception in
 * these steps goes to Fail, which turns Enabled off and tears down the network session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Networking;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall {
/// <summary>
/// The second dependency attribute only sets a minimum Pantheon version; Awake additionally demands
/// an exact match.
/// </summary>
[BepInPlugin(Guid, "Oathfall - Zenlelin Mods", Version)][BepInDependency("com.Zenlelin.Pantheon", Version)][BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
public sealed class OathfallPlugin : BaseUnityPlugin {
    public const string SceneName = "pantheon_oathfall";
    public const string Guid = "zenlelin.pantheon.oathfall";
    public const string Version = "0.7.14";
    /// <summary>
    /// Backing flag written by the SceneReady setter; the getter also checks the live scene, so the
    /// flag alone is not readiness.
    /// </summary>
    static bool bootstrapReady;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; the static entry points BeginLoad and
    /// EnsureNativeDependencies dereference it, so they need Awake to have run.
    /// </summary>
    static OathfallPlugin instance;
    ConfigEntry<bool> enabledFirstStage;
    Hook selectionHook;
    /// <summary>
    /// The run whose next stage was already overridden, so repeated PickNextStageScene calls for
    /// the same run before the first clear do not log or force again.
    /// </summary>
    Run forcedRun;
    /// <summary>
    /// Prevents Fail from starting a second RecoverNativeSession while one is still running.
    /// </summary>
    bool recovering;
    /// <summary>
    /// Set only by Fail and never cleared here, so after any failure Enabled stays false for the
    /// life of this plugin.
    /// </summary>
    bool failedDisabled;
    DccsPool monsterPool;
    DccsPool interactablePool;
    SpawnCard teleporter;
    SpawnCard devotionEgg;
    /// <summary>
    /// Inactive object holding the SceneDirector and CombatDirector, built in BuildScene and
    /// switched on only in ActivateDirectorsAfterNativeLoad.
    /// </summary>
    GameObject pendingDirectors;
    const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    public static SceneDef Scene { get; private set; }
    public static GameObject Geometry { get; private set; }
    public static OathfallNavigationResult Navigation { get; private set; }
    public static bool AssetsReady { get; private set; }
    /// <summary>
    /// True only after directors activate and while LoadedScene is valid, loaded and the active
    /// scene; the setter writes just the flag, so Fail can clear it.
    /// </summary>
    public static bool SceneReady { get { return bootstrapReady && LoadedScene.IsValid() && LoadedScene.isLoaded && SceneManager.GetActiveScene() == LoadedScene; } private set { bootstrapReady = value; } }
    public static string LastBootstrapError { get; private set; }
    public static Scene LoadedScene { get; private set; }
    internal static Material RootStoneNativeMaterial { get; private set; }
    internal static Material ShallowWaterNativeMaterial { get; private set; }
    /// <summary>
    /// Needs a live, non-failed instance; then either the config opt-in, or a --oathfall-host or
    /// --oathfall-client argument without --oathfall-disabled-check. For example, with config
    /// false, "--oathfall-host --oathfall-disabled-check" gives false, while "--oathfall-client"
    /// alone gives true.
    /// </summary>
    internal static bool Enabled { get { return instance && !instance.failedDisabled && (instance.enabledFirstStage.Value || (!Environment.GetCommandLineArgs().Contains("--oathfall-disabled-check") && Environment.GetCommandLineArgs().Any(a => a == "--oathfall-host" || a == "--oathfall-client"))); } }

    void Awake() {
        // PluginInfos is a dictionary, so indexing throws if Pantheon is absent, which aborts
        // Awake.
        instance=this; var pantheon = Chainloader.PluginInfos["com.Zenlelin.Pantheon"];
        // Exact equality rejects both older and newer Pantheon builds, not just older ones.
        if(!new Version(Version).Equals(pantheon.Metadata.Version)) throw new InvalidOperationException("Bundled Oathfall requires matching Pantheon " + Version + "; found " + pantheon.Metadata.Version);
        // Host and clients must report the same GUID/version strings.
        NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList
            .Append(Guid+";"+Version)
            .Append("zenlelin.pantheon.oathfall.layout.3;"+Version)
            .Append("zenlelin.pantheon.oathfall.terrain.53D412BD0F2F1CEF9AE3EF3F82D92D8BCB6EBC776A9498106E62E64413DF1087;"+Version);
        // Even when this stays false, the command-line flags checked by Enabled can turn the stage
        // on.
        enabledFirstStage = Config.Bind("Stage", "EnabledFirstStage", false,
            "Opt in to the included Oathfall stage as the first stage. All players need matching Pantheon builds. Default false.");

        // The SceneDef is created at runtime and has no scene asset behind it; BuildScene creates
        // an empty scene of this name and fills it in code.
        Scene = ScriptableObject.CreateInstance<SceneDef>();
        Scene.cachedName = SceneName;
        Scene.baseSceneNameOverride = SceneName;
        Scene.sceneType = SceneType.Stage;
        Scene.stageOrder = 1;
        Scene.nameToken = "OATHFALL_NAME";
        Scene.subtitleToken = "OATHFALL_SUBTITLE";
        // Excluded from random selection, so the stage is reached only through the
        // PickNextStageScene detour below.
        Scene.validForRandomSelection = false;
        Scene.shouldIncludeInLogbook = false;
        Scene.filterOutOfBazaar = true;
        Scene.allowItemsToSpawnObjects = true;
        Scene.suppressPlayerEntry = false;
        Scene.suppressNpcEntry = false;
        Scene.environmentColor = new Color(.55f,.55f,.55f);
        LanguageAPI.Add(Scene.nameToken, "Oathfall");
        LanguageAPI.Add(Scene.subtitleToken, "The Fractured Crown");
        // A rejected registration throws out of Awake, so the hook and loaders below are never
        // installed.
        if(!ContentAddition.AddSceneDef(Scene)) throw new InvalidOperationException("Oathfall SceneDef registration rejected");
        OathfallSceneLoader.Install();

        // Detour only the private framework operation that Run.Start uses for
        // stage0. We call the original first and then force only its result.
        var pick = typeof(Run).GetMethod("PickNextStageScene", Flags, null, new[]{typeof(WeightedSelection<SceneDef>)}, null);
        // Failing here makes a changed game signature fail at startup instead of silently never
        // forcing the stage.
        if(pick==null) throw new MissingMethodException("Installed Run.PickNextStageScene contract changed");
        // The original selection runs first so Run's own bookkeeping happens, then only
        // nextStageScene is replaced.
        selectionHook = new Hook(pick, new System.Action<Action<Run, WeightedSelection<SceneDef>>, Run, WeightedSelection<SceneDef>>((orig, run, choices)=>{
            orig(run,choices);
            // Forces only on the server, only before any stage is cleared, and at most once per
            // Run; clients keep the server's choice.
            if(!Enabled||!NetworkServer.active||run.stageClearCount!=0||forcedRun==run) return;
            // This throw surfaces inside the game's stage selection, so a forced stage never
            // proceeds without its pools and spawn cards.
            if(!AssetsReady) throw new InvalidOperationException("Oathfall requested before native asset dependencies ready");
            forcedRun=run; run.nextStageScene=Scene;
            Logger.LogInfo("OATHFALL selected own first SceneDef="+Scene.cachedName+" index="+Scene.sceneDefIndex+" nativeRun="+run.GetInstanceID());
        }));
        // Assets are resolved once the game has loaded, on every peer that
        // will later validate the scene.
        RoR2Application.onLoad += LoadNativeDependencies;
        OathfallDiagnosticPersistence.Install();
        OathfallValidation.Attach(gameObject);
    }

    /// <summary>
    /// Loads synchronously through WaitForCompletion and records every handle in assets before
    /// checking it, so even a failed load is released in OnDestroy. A null result throws, and the
    /// calling try routes it to Fail.
    /// </summary>
    T Asset<T>(string key) where T:UnityEngine.Object {
        var handle=UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key); assets.Add(handle);
        var value=handle.WaitForCompletion(); if(!value) throw new InvalidOperationException("Missing verified native asset "+key); return value;
    }
    /// <summary>
    /// Hashes the game's managed DLL on disk with SHA-256 and compares it ordinally to an expected
    /// hex string. BitConverter gives uppercase pairs such as "AB-CD", and removing the dashes
    /// yields "ABCD" to match the expected format. A mismatch throws before the packaged navigation
    /// cache is imported.
    /// </summary>
    static void VerifyNavigationRuntimeAssembly(Assembly assembly,string expected){
        // The path is built from Paths.ManagedPath and the assembly's simple name, not from the
        // assembly's load location.
        string path=Path.Combine(Paths.ManagedPath,assembly.GetName().Name+".dll");
        using(var stream=File.OpenRead(path))using(var sha=System.Security.Cryptography.SHA256.Create())
            if(!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),expected,StringComparison.Ordinal))
                throw new InvalidOperationException("Oathfall navigation was authored against a different native assembly: "+assembly.GetName().Name+". Rebuild and validate the stage for this game version.");
    }
    void LoadNativeDependencies(){ if(!Enabled) return; EnsureNativeDependencies(); }
    /// <summary>
    /// Idempotent once AssetsReady is set; otherwise loads on the caller's thread through the live
    /// instance.
    /// </summary>
    internal static void EnsureNativeDependencies(){ if(AssetsReady) return; instance.LoadNativeDependenciesCore(); }
    /// <summary>
    /// Required assets load first; any missing one jumps to the outer catch and Fail, leaving
    /// AssetsReady false.
    /// </summary>
    void LoadNativeDependenciesCore() {
        try {
            monsterPool = Asset<DccsPool>("RoR2/Base/golemplains/dpGolemplainsMonsters.asset");
            interactablePool = Asset<DccsPool>("RoR2/Base/golemplains/dpGolemplainsInteractables.asset");
            teleporter = Asset<SpawnCard>("RoR2/Base/Teleporters/iscTeleporter.asset");
            devotionEgg = Asset<SpawnCard>("RoR2/CU8/LemurianEgg/iscLemurianEgg.asset");
            OathfallNativePadVisuals.Load(Asset<GameObject>("RoR2/Base/Common/Props/Geyser_opt.prefab"));
            OathfallNewtAltars.LoadAssets(key=>Asset<GameObject>(key));
            OathfallNativeGroves.LoadAssets(key=>Asset<GameObject>(key));
            // Landmark art is optional: its failure is logged and loading continues.
            try { OathfallNativeLandmarkArt.LoadAssets(key=>Asset<GameObject>(key)); }
            catch(Exception e) { Logger.LogWarning("Oathfall native shrine unavailable; supported stone forms retained. "+e.Message); }
            var destinations = Asset<SceneCollection>("RoR2/Base/SceneGroups/sgStage2.asset");
            // Normal and looped destinations both point at the stage-2 collection, so the
            // following stage comes from that group either way.
            Scene.destinationsGroup = Scene.loopedDestinationsGroup = destinations;
            var a = Asset<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muSong14.asset");
            var b = Asset<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muSong23.asset");
            OathfallMusic.Assign(Scene, a, b);
            // Reuse the Sky Meadow stone texture as the primary field material;
            // the original root surface is kept when it is unavailable.
            try { RootStoneNativeMaterial = Asset<Material>("RoR2/Base/skymeadow/matSMTerrain.mat"); }
            catch(Exception stone) { Logger.LogWarning("Oathfall stone texture unavailable; original root surface retained. "+stone.Message); }
            // Golemplains' own shallow water material.
            ShallowWaterNativeMaterial = Asset<Material>("RoR2/Base/golemplains/matGPWater_opt.mat");
            // Reached only when every required load above succeeded.
            AssetsReady = true;
            Logger.LogInfo("OATHFALL native dependency assets ready; ownScene="+Scene.cachedName+" destinationGroup="+destinations.name);
        } catch(Exception e) { Fail(e); }
    }
    /// <summary>
    /// The first recorded error wins and later failures only log it again. When instance is already
    /// gone, only the static state changes and no recovery starts.
    /// </summary>
    internal static void Fail(Exception error){
        SceneReady=false; if(string.IsNullOrEmpty(LastBootstrapError))LastBootstrapError=error.ToString();
        if(instance){ instance.failedDisabled=true; instance.Logger.LogError("OATHFALL BOOTSTRAP FAILED "+LastBootstrapError); if(!instance.recovering)instance.StartCoroutine(instance.RecoverNativeSession()); }
    }
    // Abort a running native session rather than leaving a standing
    // server/client inside a disabled plugin. The native HostDescription.none
    // and StopHost API owns teardown.
    IEnumerator RecoverNativeSession(){
        // Waiting one frame runs the teardown outside whatever call stack raised the failure.
        recovering=true; yield return null; var nm=NetworkManagerSystem.singleton;
        if(nm&&(NetworkServer.active||NetworkClient.active)){
            Logger.LogError("OATHFALL aborting failed native session via desiredHost=None/StopHost; configured offlineScene="+nm.offlineScene);
            // The desired host is cleared before StopHost, so the manager does not try to bring a
            // host back up.
            nm.desiredHost=HostDescription.none;
            try{nm.StopHost();}catch(Exception e){Logger.LogError("OATHFALL native StopHost recovery error "+e);}
            // Each teardown step has its own try, so one throwing step does not skip the rest.
            if(NetworkServer.active)try{NetworkServer.Shutdown();}catch(Exception e){Logger.LogError("OATHFALL native server shutdown error "+e);}
            if(nm.client!=null)try{nm.client.Disconnect();nm.client.Shutdown();}catch(Exception e){Logger.LogError("OATHFALL native client disconnect error "+e);}
            // Moves to the configured offline scene only when one is set and it is not already the
            // network scene.
            if(!string.IsNullOrEmpty(nm.offlineScene)&&NetworkManager.networkSceneName!=nm.offlineScene) try{nm.ServerChangeScene(nm.offlineScene);}catch(Exception e){Logger.LogError("OATHFALL native configured offlineScene recovery error "+e);}
        }
        recovering=false;
    }
    /// <summary>
    /// permission is polled before every BuildScene step, and completed runs only if the build
    /// finishes without failure.
    /// </summary>
    internal static void BeginLoad(Func<bool> permission,Action completed){instance.StartCoroutine(instance.GuardedLoad(permission,completed));}
    IEnumerator GuardedLoad(Func<bool> permission,Action completed){
        // Defers the build to the next frame instead of running inside the caller.
        yield return null;
        var routine=BuildScene();
        // Native activation can withhold permission; give up after 60s
        // without native progress.
        float permissionDeadline=Time.realtimeSinceStartup+60f;
        // While permission is withheld, the loop waits frame by frame and fails after 60s. The
        // deadline resets after every permitted step, so only continuous withholding counts: a
        // build spread over 90s of permitted steps does not time out.
        while(true){ if(!permission()){if(Time.realtimeSinceStartup>=permissionDeadline){Fail(new TimeoutException("Native scene activation withheld beyond60s"));yield break;}yield return null;continue;}
            // MoveNext is called by hand because C# forbids yield return inside a try with a
            // catch; this routes BuildScene's exceptions to Fail.
            permissionDeadline=Time.realtimeSinceStartup+60f; bool advanced; try{advanced=routine.MoveNext();}catch(Exception e){Fail(e);yield break;}
            // Passes through whatever BuildScene yielded, such as null for one frame.
            if(!advanced)break; yield return routine.Current;
        }
        // Skipped on every failure path, since those use yield break.
        completed();
        // Directors are activated only after native scene/preload work is done.
        StartCoroutine(GuardedDirectors());
    }
    /// <summary>
    /// Reads two private static loading flags by reflection and throws if either is gone. True
    /// while either an addressable scene load or a network scene load is in progress.
    /// </summary>
    static bool NativeAssetsLoading(){
        var assets=typeof(RoR2.AsyncManagement.AssetAsyncDataInjection).GetField("SceneIsLoading",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
        var scene=typeof(NetworkManager).GetProperty("IsSceneLoadingAsynchronously",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
        if(assets==null||scene==null)throw new MissingMemberException("Installed native loading gates unavailable");
        return (bool)assets.GetValue(null)||(bool)scene.GetValue(null,null);
    }

    /// <summary>
    /// Counts the native master preload cache; a null cache counts as 0, and Count is read
    /// reflectively because the collection type is not named here.
    /// </summary>
    static int NativePreloadCacheCount(){
        var field=typeof(RoR2.Networking.NetworkPreloadManager).GetField("requestedMasterPreloadsCache",BindingFlags.NonPublic|BindingFlags.Static);
        if(field==null)throw new MissingFieldException("Installed native preload cache unavailable");
        var value=field.GetValue(null); return value==null?0:(int)value.GetType().GetProperty("Count").GetValue(value,null);
    }
    /// <summary>
    /// Same pattern as GuardedLoad: exceptions from the director routine go to Fail instead of
    /// ending the coroutine silently.
    /// </summary>
    IEnumerator GuardedDirectors(){
        var routine=ActivateDirectorsAfterNativeLoad();
        while(true){ bool advanced; try{advanced=routine.MoveNext();}catch(Exception e){Fail(e);yield break;}
            if(!advanced)yield break; yield return routine.Current;
        }
    }
    /// <summary>
    /// Waits up to 60s for: no loading flag, live Stage and Run, and an empty preload cache. A
    /// re-check after the loop turns a timeout into an exception.
    /// </summary>
    IEnumerator ActivateDirectorsAfterNativeLoad(){
        float deadline=Time.realtimeSinceStartup+60f;
        while((NativeAssetsLoading()||!Stage.instance||!Run.instance||NativePreloadCacheCount()!=0)&&Time.realtimeSinceStartup<deadline)yield return null;
        if(NativeAssetsLoading()||!Stage.instance||!Run.instance||NativePreloadCacheCount()!=0)throw new TimeoutException("Oathfall native postload/cache gates exceeded60s");
        // A set, so a master prefab shared by several cards or players is preloaded once.
        var masters=new HashSet<CharacterMaster>();
        var monsterSelection=ClassicStageInfo.instance?ClassicStageInfo.instance.monsterSelection:null;
        if(monsterSelection==null)throw new InvalidOperationException("Native stage monster selection not rebuilt");
        for(int i=0;i<monsterSelection.Count;i++){var choice=monsterSelection.choices[i].value;var card=choice==null?null:choice.GetSpawnCard();var master=card&&card.prefab?card.prefab.GetComponent<CharacterMaster>():null;if(master)masters.Add(master);}
        foreach(var user in NetworkUser.readOnlyInstancesList)if(user&&user.master)masters.Add(user.master);
        // Requires between 1 and 256 distinct masters; zero would mean no monster cards and no
        // players were found.
        if(masters.Count==0 || masters.Count>256) throw new InvalidOperationException("Unexpected bounded stage preload master count="+masters.Count);
        var pending=new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle>();
        int invalidSentinels=0;
        // Invalid handles are counted separately; valid ones are deduplicated before the wait.
        foreach(var master in masters)foreach(var handle in master.PreloadAssets()){if(!handle.IsValid())invalidSentinels++;else if(!pending.Contains(handle))pending.Add(handle);}
        if(pending.Count>4096)throw new InvalidOperationException("Native stage preload handle budget exceeded");
        Logger.LogInfo("OATHFALL POSTLOAD preload masters="+masters.Count+" validHandles="+pending.Count+" nativeInvalidSentinels="+invalidSentinels+" loadingFlagsFalse=True nativeCache="+NativePreloadCacheCount());
        deadline=Time.realtimeSinceStartup+60f;
        while(pending.Any(h=>h.IsValid()&&!h.IsDone)&&Time.realtimeSinceStartup<deadline)yield return null;
        foreach(var handle in pending)if(!handle.IsValid()||!handle.IsDone||handle.Status!=AsyncOperationStatus.Succeeded)throw new InvalidOperationException("Native stage preload failed or exceeded60s: "+(handle.IsValid()?handle.DebugName:"invalid handle"));
        pending.Clear();
        // The held directors must still exist, and no new native load may have started since the
        // first wait.
        if(!pendingDirectors||NativeAssetsLoading())throw new InvalidOperationException("Owned directors or native postload state changed before activation");
        OathfallMoreMountains.Initialize();
        // Activating the object enables SceneDirector and CombatDirector together, after
        // everything above has settled.
        pendingDirectors.SetActive(true);
        // One frame lets scene population run before the teleporter check.
        yield return null;
        // A missing teleporter proves that scene population failed.
        if(NetworkServer.active&&!TeleporterInteraction.instance)throw new InvalidOperationException("Native scene population did not produce a teleporter");
        SceneReady = true;
        Logger.LogInfo("OATHFALL DIRECTORS READY actualScene="+LoadedScene.name+" actualStage="+Stage.instance.netId+" nativePreloadComplete=True nativeScenePopulation=True");
    }
    /// <summary>
    /// The object is created inactive and moved into the target scene, so components added to it do
    /// not run Awake or OnEnable until the caller activates it.
    /// </summary>
    static GameObject Owned(Scene scene,string name){var go=new GameObject(name);go.SetActive(false);SceneManager.MoveGameObjectToScene(go,scene);return go;}

    /// <summary>
    /// Needs AssetsReady and a live Run, and throws otherwise. It yields while waiting on unloads
    /// and frame boundaries and leaves the directors inactive for ActivateDirectorsAfterNativeLoad.
    /// </summary>
    IEnumerator BuildScene() {
        if(!AssetsReady || !Run.instance) throw new InvalidOperationException("Oathfall load requires ready native assets and real native Run");
        // Clears state from any previous build so readers do not see stale geometry or navigation
        // mid-build.
        SceneReady=false; LastBootstrapError=null; Navigation=null; Geometry=null;
        // Snapshot of the scenes loaded before the new one is created; these are the ones to
        // unload.
        var olds=Enumerable.Range(0,SceneManager.sceneCount).Select(SceneManager.GetSceneAt).Where(s=>s.IsValid()&&s.isLoaded).ToArray();
        if(olds.Any(s=>s.name==SceneName))throw new InvalidOperationException("Duplicate live Oathfall scene request");
        // The new scene is created and made active before unloading, because Unity does not unload
        // the last loaded scene; the null check below covers such a rejection.
        LoadedScene=SceneManager.CreateScene(SceneName); SceneManager.SetActiveScene(LoadedScene);
        foreach(var old in olds) {
            // The name is captured before unloading for logging after the scene is gone.
            string oldName=old.name;
            var unload=SceneManager.UnloadSceneAsync(old);
            if(unload==null)throw new InvalidOperationException("Native unload rejected prior scene "+old.name);
            // Each prior scene gets its own 60s unload limit, one after another.
            float unloadDeadline=Time.realtimeSinceStartup+60f;
            while(!unload.isDone&&Time.realtimeSinceStartup<unloadDeadline)yield return null;
            if(!unload.isDone)throw new TimeoutException("Prior scene unload exceeded60s: "+old.name);
            Logger.LogInfo("OATHFALL unloaded previous actual scene="+oldName);
        }
        // Wait until the old scene's native SceneInfo has been destroyed.
        yield return null;
        // A surviving SceneInfo would collide with the one created below.
        if(SceneInfo.instance) throw new InvalidOperationException("Previous SceneInfo survived world unload; refusing duplicate singleton");

        // Falls back to the built-in Standard shader when the game's deferred shader is not found.
        var shader = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
        if(!shader) throw new InvalidOperationException("Native graybox shader unavailable");
        // A single gray material is shared by the geometry builders and recorded on Geometry via
        // OathfallOwnedMaterial.
        var diagnosticMaterial=new Material(shader){name="OathfallUndecoratedGray"}; diagnosticMaterial.color=new Color(.45f,.45f,.45f);
        // One stopwatch for the whole build; the logs below report cumulative milliseconds.
        var mesh=System.Diagnostics.Stopwatch.StartNew();
        Geometry=OathfallStageTerrain.Build(LoadedScene,diagnosticMaterial);
        Geometry.AddComponent<OathfallOwnedMaterial>().material=diagnosticMaterial;
        OathfallSurfaceArt.Build(Geometry,diagnosticMaterial);
        OathfallArchSurface.Build(Geometry);
        OathfallGroundSeams.Build(Geometry);
        // Collision is captured after the terrain, arch and seam passes and before the route,
        // living and landmark passes that follow.
        OathfallValidation.CaptureLivingCollisionBeforeWeathering(Geometry);
        OathfallRoutePresentation.Build(Geometry);
        OathfallLivingRegions.Build(Geometry,diagnosticMaterial,OathfallSurfaceArt.ReducedDecorativeEffects());
        OathfallLivingLandmarks.Build(Geometry,diagnosticMaterial,OathfallSurfaceArt.ReducedDecorativeEffects());
        OathfallLandmarkStoneSurface.TryBuild(Geometry);
        OathfallRouteLife.Build(Geometry,diagnosticMaterial);
        OathfallLivingAtmosphere.Build(Geometry);
        OathfallNewtAltars.Build(Geometry);
        instance.Logger.LogInfo("OATHFALL geometry/collider setup ms="+mesh.ElapsedMilliseconds);
        // Pads are placed from anchors produced by OathfallStageTerrain.Build, so they must come
        // after it.
        OathfallJumpPads.Build(LoadedScene,diagnosticMaterial,OathfallStageTerrain.PadAnchors);
        OathfallValidation.CapturePadArcPreflight(Geometry);
        OathfallAudio.ConfigurePads();
        OathfallRegionalAudio.Build(Geometry);
        instance.Logger.LogInfo("OATHFALL native pad setup cumulative ms="+mesh.ElapsedMilliseconds);
        var lightGo=Owned(LoadedScene,"OathfallWarmKeyLight"); var key=lightGo.AddComponent<Light>();
        key.type=LightType.Directional;
        key.intensity=1.05f; key.color=new Color(1f,.86f,.70f); key.shadows=LightShadows.Soft; key.shadowStrength=.75f;
        lightGo.transform.rotation=Quaternion.Euler(32f,-35f,0f); lightGo.SetActive(true);
        // The new directional light becomes the render sun before the atmosphere pass receives it.
        RenderSettings.sun=key;
        OathfallAtmosphere.Build(lightGo);
        var validation=GetComponent<OathfallValidation>(); if(validation)validation.CaptureTerrainPreview();
        // Bake navigation only in the explicit isolated authoring mode.
        var args=Environment.GetCommandLineArgs();
        bool authoringBake=args.Contains("--oathfall-bake-navigation");
        // Bake mode is refused outside validation mode.
        if(authoringBake && !args.Contains("--pantheon-validate"))
            throw new InvalidOperationException("Navigation authoring bake requires explicit isolated validation mode");
        // The same identity string is also part of a network mod entry in Awake; here it is the
        // key OathfallGraphCache checks on import and writes on export.
        var cacheIdentity="53D412BD0F2F1CEF9AE3EF3F82D92D8BCB6EBC776A9498106E62E64413DF1087";
        // Art-isolation builds use a distinct identity, so their cache is not interchangeable with
        // the normal one.
        if(OathfallLivingRoutes.ArtIsolation)cacheIdentity+=".life-art-isolation";
        // All three assembly checks run before any import, so a hash mismatch throws before the
        // packaged graph is used.
        VerifyNavigationRuntimeAssembly(typeof(Run).Assembly,"48F2758CCCBE1A5EFBA88CFFE0A68631953F489A71A92726572C15A4C57FF90C");
        VerifyNavigationRuntimeAssembly(typeof(GameObject).Assembly,"E468E19789D608B41E2C7FE4F367C7082FECE7D1883F568E75870F6C5384CC86");
        VerifyNavigationRuntimeAssembly(typeof(Physics).Assembly,"AE884FBC2FB451A08364E220434B70FEDCA9DD85484DE5BBCDA78A57F154A178");
        // The packaged cache is read from the plugin's folder, while an authoring export is
        // written to the BepInEx root, so the export does not overwrite the packaged file.
        var packagedCache=Path.Combine(Path.GetDirectoryName(instance.Info.Location),"OathfallNavigation.bin");
        OathfallTunnelEdgeProbe.RunAndAbortIfRequested(Geometry,message=>instance.Logger.LogInfo(message));
        // In normal mode the import callback supplies the graph and the export callback is null;
        // in bake mode the import callback is null and the export callback writes the result.
        Navigation=OathfallStageTerrain.BuildNavigation(LoadedScene,Geometry.transform,
            authoringBake ? null : new Func<OathfallNavigationResult,bool>(result=>OathfallGraphCache.Import(packagedCache,cacheIdentity,result)),
            authoringBake ? new Action<OathfallNavigationResult>(result=>{
                // The authored terrain audit must pass before any bytes are exported.
                var report=OathfallStageTerrain.Audit(result,Geometry.transform);
                // The report is logged before the pass check, so a failed audit still leaves its
                // details in the log.
                instance.Logger.LogInfo("OATHFALL authoring pre-export audit "+(report==null?null:report.ToString()));
                if(!report.Passed)throw new InvalidOperationException(
                    "Refusing to export navigation that failed authored terrain audit: "+(report==null?null:report.ToString()));
                // Export returns a digest, which is logged with the identity.
                string digest=OathfallGraphCache.Export(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,"OathfallNavigation.bin"),cacheIdentity,result);
                instance.Logger.LogInfo("OATHFALL navigation export identity="+cacheIdentity+" digest="+digest+" nativeRoundTrip=True");
            }) : null, authoringBake);
        instance.Logger.LogInfo("OATHFALL construction/navigation cumulative ms="+mesh.ElapsedMilliseconds+" mode="+(authoringBake?"explicit-authoring-bake":"packaged-cache"));
        OathfallRecovery.Build(LoadedScene);
        // Register the authored entry points as spawn points.
        foreach(var spawn in OathfallLayout.EntryPoints)SpawnPoint.AddSpawnPoint(spawn,Quaternion.identity);
        var globals=Owned(LoadedScene,"OathfallNativeGlobals");
        // Native singletons are added only when absent, so existing ones from Pantheon or the game
        // are kept.
        if(!DirectorCore.instance)globals.AddComponent<DirectorCore>();
        if(!GlobalEventManager.instance)globals.AddComponent<GlobalEventManager>();
        globals.SetActive(true);
        // SceneInfo is added while its object is inactive, so its graph fields are filled before
        // OnEnable runs.
        var infoGo=Owned(LoadedScene,"OathfallNativeSceneInfo"); var info=infoGo.AddComponent<SceneInfo>();
        // The graph asset fields are not public, so they are set by reflection, and a renamed
        // field throws.
        var groundField=typeof(SceneInfo).GetField("groundNodesAsset",Flags); var airField=typeof(SceneInfo).GetField("airNodesAsset",Flags);
        if(groundField==null||airField==null)throw new MissingFieldException("Installed SceneInfo graph asset fields changed");
        groundField.SetValue(info,Navigation.groundGraph); airField.SetValue(info,Navigation.airGraph);
        info.groundNodeGroup=Navigation.groundGroup; info.airNodeGroup=Navigation.airGroup;
        var classic=infoGo.AddComponent<ClassicStageInfo>();
        classic.SetMonsterDCCSP(monsterPool);
        classic.SetInteractableDCCSP(interactablePool);
        // The golemplains pools supply cards, with 180 interactable and 100 monster credits for
        // the scene director.
        classic.sceneDirectorInteractibleCredits=180; classic.sceneDirectorMonsterCredits=100;
        // Empty arrays instead of null: no bonus interactable objects and no monster families.
        classic.bonusInteractibleCreditObjects=Array.Empty<ClassicStageInfo.BonusInteractibleCreditObject>();
        classic.possibleMonsterFamilies=Array.Empty<ClassicStageInfo.MonsterFamily>();
        // Initialize the native expansion waiver cache before SceneInfo is enabled.
        EnsureNativeExpansionWaiverCache();
        // Activating the object runs SceneInfo and ClassicStageInfo enable logic now that every
        // field and the waiver cache are ready.
        infoGo.SetActive(true);
        // A frame passes between SceneInfo activation and building the directors.
        yield return null;
        // The director object stays inactive and is only stored in pendingDirectors; it is
        // switched on after native load finishes.
        var directorGo=Owned(LoadedScene,"OathfallNativeSceneDirector");
        var scene=directorGo.AddComponent<SceneDirector>();
        scene.teleporterSpawnCard=teleporter;
        scene.usePlacedSpawnPoints=true;
        // Never leave the egg card at its null default.
        scene.lumerianEgg=new DirectorCard{spawnCard=devotionEgg,selectionWeight=1,spawnDistance=DirectorCore.MonsterSpawnDistance.Standard};
        scene.expRewardCoefficient=1f;scene.eliteBias=1f;scene.spawnDistanceMultiplier=1f;
        var normal=directorGo.AddComponent<CombatDirector>();
        normal.onSpawnedServer=new CombatDirector.OnSpawnedServer();normal.onSpawnedWithDirectorServer=new CombatDirector.OnSpawnedWithDirectorServer();
        normal.customName="OathfallNormal";
        // One money-wave interval of 2 to 3 seconds; the remaining values set spawn pacing and
        // range.
        normal.moneyWaveIntervals=new RangeFloat[]{new RangeFloat{min=2f,max=3f}};normal.teamIndex=TeamIndex.Monster;normal.creditMultiplier=1f;
        normal.spawnDistanceMultiplier=1f;normal.minSeriesSpawnInterval=.1f;normal.maxSeriesSpawnInterval=1f;normal.minRerollSpawnInterval=2f;normal.maxRerollSpawnInterval=4f;
        normal.targetPlayers=true;normal.fallBackToStageMonsterCards=true;normal.maxSpawnDistance=80f;normal.minSpawnRange=10f;normal.expRewardCoefficient=normal.goldRewardCoefficient=1f;
        normal.eliteBias=1f;normal.maximumNumberToSpawnBeforeSkipping=6;
        pendingDirectors=directorGo;
        // Fail synchronously if the scene info lacks the registered SceneDef
        // or its navigation graphs.
        if(info.sceneDef!=Scene || !info.groundNodes || !info.airNodes)throw new InvalidOperationException("Own SceneInfo failed exact registered SceneDef/native graph identity");
        Logger.LogInfo("OATHFALL core scene built="+LoadedScene.name+" sceneDef="+info.sceneDef.cachedName+" ground="+Navigation.groundCount+" air="+Navigation.airCount+" directorsInactive=True awaitingNativeFinishLoad=True authoredEntryPoints="+OathfallLayout.EntryPoints.Length);
    }
    /// <summary>
    /// Requires the SceneCatalog lookup to return this SceneDef. If the private cache is empty, it
    /// calls the game's own Init and checks that the result is exactly the four listed stages, in
    /// order, without Oathfall.
    /// </summary>
    static void EnsureNativeExpansionWaiverCache() {
        // Initialize ExpansionWaiver.permittedStages with its own initializer
        // and verify that it kept its exact whitelist without this stage.
        if(SceneCatalog.GetSceneDefFromSceneName(SceneName)!=Scene)
            throw new InvalidOperationException("Native expansion waiver initialization requires registered Oathfall SceneCatalog identity");
        var type=typeof(SceneInfo).Assembly.GetType("RoR2.ExpansionWaiver",true);
        var cache=type.GetField("permittedStages",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
        var initialize=type.GetMethod("Init",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic,null,Type.EmptyTypes,null);
        if(cache==null||cache.FieldType!=typeof(SceneDef[])||initialize==null)
            throw new MissingMemberException("Installed native ExpansionWaiver cache/initializer contract changed");
        // An already filled cache is left alone and not re-verified.
        if(cache.GetValue(null)!=null)return;
        initialize.Invoke(null,null);
        var after=cache.GetValue(null) as SceneDef[];
        var expected=new[]{"champrush","surv2","sad1","soul1"};
        if(after==null || after.Length!=expected.Length || after.Contains(Scene))
            throw new InvalidOperationException("Native expansion waiver initializer did not preserve its exact four-stage whitelist");
        // Compared index by index, so a reordered list also fails.
        for(int i=0;i<expected.Length;i++)if(after[i]!=SceneCatalog.GetSceneDefFromSceneName(expected[i]))
            throw new InvalidOperationException("Native expansion waiver whitelist identity mismatch "+expected[i]);
        instance.Logger.LogInfo("OATHFALL native ExpansionWaiver PostProgressBar cache initialized before SceneInfo.OnEnable; nativeWhitelist=champrush,surv2,sad1,soul1 ownStageAdded=False terrainPadsNavigationUnchanged=True");
    }
    /// <summary>
    /// Unsubscribes, disposes the hook, releases helper assets and every valid recorded handle,
    /// then clears instance, so a later Fail updates only static state.
    /// </summary>
    void OnDestroy(){RoR2Application.onLoad-=LoadNativeDependencies;selectionHook?.Dispose();OathfallSceneLoader.Dispose();OathfallMusic.ClearOwnedReferences();OathfallNewtAltars.ReleaseAssets();OathfallNativePadVisuals.Release();OathfallNativeGroves.ReleaseAssets();OathfallNativeLandmarkArt.ReleaseAssets();RootStoneNativeMaterial=null;ShallowWaterNativeMaterial=null;foreach(var handle in assets)if(handle.IsValid())UnityEngine.AddressableAssets.Addressables.Release(handle);instance=null;}
    /// <summary>
    /// One entry per Asset call, including loads that returned nothing; OnDestroy releases the
    /// valid ones.
    /// </summary>
    readonly List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle> assets=new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle>();
}
}
