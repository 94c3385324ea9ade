// The Oathfall stage plug-in's jobs. Oathfall asks for Pantheon 0.7.14 exactly; 003 declares 0.6.1, so the
// Chainloader skips Oathfall and Oathfall's Awake refuses it (VersionAndAssemblyChecksStayInForce). The job tests start just
// behind that check: the game starts as the runner starts it, a Pantheon record of the version Oathfall asks for
// stands in the Chainloader's list, and the plug-in is added as the Chainloader adds it. The stage builder stops
// before the SHA-256 check of the game's assemblies, at the authored terrain the packaged placeholder lacks.
// (Start lines of their own rather than Game.Start, which has no place between the Chainloader and the game load.)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Zenlelin.Pantheon.Oathfall;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;

[Collection("Game")]
public class OathfallTests : IDisposable
{
    public void Dispose() => HostLoop.Reset();

    static void StartGame(bool? enabledFirstStage)
    {
        HostLoop.Reset();
        Paths.GameRootPath = Directory.CreateTempSubdirectory("oathfall").FullName;
        if (enabledFirstStage != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, OathfallPlugin.Guid + ".cfg"), "[Stage]\nEnabledFirstStage = " + (enabledFirstStage.Value ? "true" : "false") + "\n");
        }
        Chainloader.LoadPlugins(new[] { typeof(OathfallPlugin).Assembly });
        Chainloader.PluginInfos["com.Zenlelin.Pantheon"] = new PluginInfo { Metadata = new BepInPlugin("com.Zenlelin.Pantheon", "Pantheon", OathfallPlugin.Version) };
        var info = Chainloader.PluginInfos[OathfallPlugin.Guid] = new PluginInfo { Metadata = typeof(OathfallPlugin).GetCustomAttribute<BepInPlugin>(), Location = typeof(OathfallPlugin).Assembly.Location };
        var host = new GameObject(OathfallPlugin.Guid);
        UnityEngine.Object.DontDestroyOnLoad(host);
        info.Instance = host.AddComponent<OathfallPlugin>();
        ProvideNativeAssets();
        R2API.ContentAddition.AddSceneDef(Zenlelin.Tests.Vanilla.Stage());
        RoR2Application.LoadGame();
    }

    // The stand-in's game assets are blank. The stage's load checks the few it reads (the Newt statue, two ferns, the
    // Sky Meadow music pair), so the tests hand in minimal ones under their keys, with only what the checks read.
    static void ProvideNativeAssets()
    {
        GameObject statue = GameObject.NewPrefab("NewtStatue");
        var purchase = statue.AddComponent<PurchaseInteraction>();
        var portal = statue.AddComponent<PortalStatueBehavior>();
        statue.AddComponent<NetworkIdentity>();
        purchase.costType = CostTypeIndex.LunarCoin; purchase.cost = 1; portal.portalType = PortalStatueBehavior.PortalType.Shop;
        purchase.onPurchase.AddPersistentListener(portal, "GrantPortalEntry");
        GameObject body = Body(statue, "mdlNewtStatue", -1f);
        body.AddComponent<MeshCollider>().sharedMesh = body.GetComponent<MeshFilter>().sharedMesh;
        Addressables.Provide(OathfallNewtAltars.PrefabKey, statue);
        foreach (string key in OathfallNativeGroves.AssetKeys)
        {
            GameObject fern = GameObject.NewPrefab(Path.GetFileNameWithoutExtension(key));
            var material = new Material(Shader.Find("SpeedtreeOverride/SpeedtreeCustom"));
            material.SetTexture("_MainTex", Texture2D.whiteTexture); material.SetFloat("_Cutoff", .3f); material.SetFloat("_Cull", 0f);
            Body(fern, fern.name + "_LOD0", 0f).AddComponent<MeshRenderer>().sharedMaterial = material;
            Addressables.Provide(key, fern);
        }
        foreach (string song in new[] { "muSong14", "muSong23" })
        {
            var track = ScriptableObject.CreateInstance<MusicTrackDef>();
            track.cachedName = song;
            Addressables.Provide("RoR2/Base/Common/MusicTrackDefs/" + song + ".asset", track);
        }
    }

    // A child with a two-unit-high triangle mesh whose lowest point is bottom.
    static GameObject Body(GameObject prefab, string name, float bottom)
    {
        var body = new GameObject(name);
        body.transform.SetParent(prefab.transform, false);
        var mesh = new Mesh { vertices = new[] { new Vector3(-.5f, bottom, -.5f), new Vector3(0f, bottom + 2f, .5f), new Vector3(.5f, bottom, 0f) }, triangles = new[] { 0, 1, 2 } };
        mesh.RecalculateBounds();
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        return body;
    }

    // A one-player run as the runner starts it, with a native first stage to pick; cleared stands for the stages the
    // run has already cleared.
    static Run StartRun(int cleared)
    {
        NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
        for (int i = 0; i < 10 && !PreGameController.instance; i++) HostLoop.Step();
        typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
        Run.instance.stageClearCount = cleared;
        HostLoop.Step();
        return Run.instance;
    }

    [Fact]
    public void VersionAndAssemblyChecksStayInForce()
    {
        HostLoop.Reset();
        Paths.GameRootPath = Directory.CreateTempSubdirectory("oathfall").FullName;
        Chainloader.LoadPlugins(new[] { Zenlelin.Tests.Game.Plugin, typeof(OathfallPlugin).Assembly });
        Assert.False(Chainloader.PluginInfos.ContainsKey(OathfallPlugin.Guid));
        new GameObject(OathfallPlugin.Guid).AddComponent<OathfallPlugin>();
        string log = Zenlelin.Tests.Game.Log;
        Assert.Contains("needs com.Zenlelin.Pantheon v0.7.14 or newer, but v0.6.1 is loaded", log);
        Assert.Contains("requires matching Pantheon 0.7.14; found 0.6.1", log);
        Assert.DoesNotContain(RoR2.ContentManagement.HostContent.sceneDefs, scene => scene.cachedName == OathfallPlugin.SceneName);
        // The stage builder's SHA-256 check of the game's assemblies refuses the stand-in's.
        var verify = typeof(OathfallPlugin).GetMethod("VerifyNavigationRuntimeAssembly", BindingFlags.NonPublic | BindingFlags.Static);
        var refused = Assert.Throws<TargetInvocationException>(() => verify.Invoke(null, new object[] { typeof(Run).Assembly, "48F2758CCCBE1A5EFBA88CFFE0A68631953F489A71A92726572C15A4C57FF90C" }));
        Assert.Contains("authored against a different native assembly", refused.InnerException.Message);
    }

    [Fact]
    public void SceneDefRegisteredWithItsTokens()
    {
        StartGame(null);
        SceneDef scene = SceneCatalog.GetSceneDefFromSceneName(OathfallPlugin.SceneName);
        Assert.Same(OathfallPlugin.Scene, scene);
        Assert.True(scene.stageOrder == 1 && scene.sceneType == SceneType.Stage && !scene.validForRandomSelection);
        Assert.Equal("Oathfall", Language.GetString(scene.nameToken));
        Assert.Equal("The Fractured Crown", Language.GetString(scene.subtitleToken));
    }

    [Fact]
    public void ConfigEntryRead()
    {
        StartGame(null);
        Assert.False(OathfallPlugin.Enabled);
        Assert.Contains("EnabledFirstStage = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, OathfallPlugin.Guid + ".cfg")));
        StartGame(true);
        Assert.True(OathfallPlugin.Enabled);
    }

    [Theory]
    [InlineData(true, 0, true)]
    [InlineData(false, 0, false)]
    [InlineData(true, 1, false)]
    public void FirstStageForcedOnlyWhenEnabledBeforeAnyStageCleared(bool enabled, int cleared, bool forced)
    {
        StartGame(enabled);
        Run run = StartRun(cleared);
        Assert.Equal(forced ? OathfallPlugin.SceneName : "teststage", run.nextStageScene.cachedName);
    }

    [Fact]
    public void SceneLoaderBuildsTheStageUntilTheAuthoredTerrainAndFailsSafe()
    {
        StartGame(true);
        StartRun(0);
        for (int i = 0; i < 20 && OathfallPlugin.LastBootstrapError == null; i++) HostLoop.Step();
        Assert.Equal(OathfallPlugin.SceneName, OathfallPlugin.LoadedScene.name);
        Assert.Contains("Missing/already corrected mouth", OathfallPlugin.LastBootstrapError);
        for (int i = 0; i < 3; i++) HostLoop.Step();
        Assert.False(OathfallPlugin.Enabled || NetworkServer.active);
    }

    [Fact]
    public void TerrainBuilderMakesTheStageMeshOfThePackagedR3()
    {
        HostLoop.Reset();
        Scene scene = SceneManager.CreateScene("oathfall-terrain");
        byte[] r3;
        using (var packaged = new MemoryStream()) { typeof(OathfallPlugin).Assembly.GetManifestResourceStream("Oathfall.Terrain.R3").CopyTo(packaged); r3 = packaged.ToArray(); }
        GameObject root = OathfallDraftGeometry.Build(scene, new Material(Shader.Find("Standard")), new MemoryStream(r3));
        Transform chunk = root.transform.GetChild(0);
        Mesh mesh = chunk.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(3, mesh.vertexCount);
        Assert.All(mesh.normals, normal => Assert.Equal(Vector3.up, normal));
        Assert.Equal(new Bounds(new Vector3(0f, 10f, -211f), new Vector3(24f, 0f, 16f)), mesh.bounds);
        Assert.Same(mesh, chunk.GetComponent<MeshCollider>().sharedMesh);
        Assert.True(chunk.GetComponent<OathfallDraftWalkableSurface>() && Physics.Raycast(new Vector3(0f, 20f, -212f), Vector3.down, out RaycastHit hit, 20f) && hit.transform == chunk);
        // The file must end right after its last chunk.
        Assert.Throws<InvalidDataException>(() => OathfallDraftGeometry.Build(scene, new Material(Shader.Find("Standard")), new MemoryStream(r3.Concat(new byte[1]).ToArray())));
    }

    const string NavigationIdentity = "53D412BD0F2F1CEF9AE3EF3F82D92D8BCB6EBC776A9498106E62E64413DF1087";

    // The packaged navigation cache, read behind the SHA-256 check: only its exact signed payload under the stage's
    // identity loads, and the stage's own minimum inventory refuses the placeholder's two nodes.
    [Theory]
    [InlineData(-1, NavigationIdentity, null)]
    [InlineData(100, NavigationIdentity, "SHA256 mismatch")]
    [InlineData(-1, "another-layout", "identity mismatch")]
    public void NavigationCacheImportsOnlyItsSignedPayload(int changedByte, string identity, string error)
    {
        HostLoop.Reset();
        Paths.GameRootPath = Directory.CreateTempSubdirectory("oathfall").FullName;
        byte[] cache = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(OathfallPlugin).Assembly.Location), "OathfallNavigation.bin"));
        if (changedByte >= 0) cache[changedByte] ^= 1;
        string path = Path.Combine(Paths.GameRootPath, "OathfallNavigation.bin");
        File.WriteAllBytes(path, cache);
        Scene scene = SceneManager.CreateScene(OathfallPlugin.SceneName);
        SceneManager.SetActiveScene(scene);
        var owned = new GameObject("OathfallFullscaleDraft-r3");
        int ground = -1;
        Exception refused = Record.Exception(() => FullscaleNavAdapter.Build(scene, owned.transform, FullscaleNavPlan.FromR3(), result =>
        {
            bool imported = OathfallGraphCache.Import(path, identity, result);
            ground = result.groundGraph.GetNodeCount();
            return imported;
        }));
        Assert.Contains(error ?? "no silent Bake fallback", refused.Message);
        Assert.Equal(error == null ? 1 : -1, ground);
    }
}
