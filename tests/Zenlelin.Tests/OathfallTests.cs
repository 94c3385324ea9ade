// The Oathfall stage plug-in's jobs. Oathfall asks for its bundled Pantheon, 0.7.14, and loads beside it through the
// Chainloader in the shared start (Game.Shared); beside an older Pantheon the Chainloader skips it
// (VersionAndAssemblyChecksStayInForce). The stage builder stops before the SHA-256 check of the game's assemblies, at
// the authored terrain the packaged placeholder lacks.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Zenlelin.Pantheon.Oathfall;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;

namespace Zenlelin.Tests
{
    [Collection("Game")]
    public class OathfallTests : IDisposable
    {
        public OathfallTests() => Game.Shared();

        public void Dispose() => Game.OathfallFirstStage = false;

        [Fact]
        public void VersionAndAssemblyChecksStayInForce()
        {
            Assert.Contains("Could not load [Oathfall - Zenlelin Mods 0.7.14] because it needs com.Zenlelin.Pantheon v0.7.14 or newer, but v0.7.13 is loaded", Game.OlderPantheonStartLog);
            // The refused start registered nothing: the one scene is the plug-in's from the shared start.
            Assert.Single(RoR2.ContentManagement.HostContent.sceneDefs, scene => scene.cachedName == OathfallPlugin.SceneName);
            // The stage builder's SHA-256 check of the game's assemblies refuses the stand-in's.
            var verify = typeof(OathfallPlugin).GetMethod("VerifyNavigationRuntimeAssembly", BindingFlags.NonPublic | BindingFlags.Static);
            var refused = Assert.Throws<TargetInvocationException>(() => verify.Invoke(null, new object[] { typeof(Run).Assembly, "48F2758CCCBE1A5EFBA88CFFE0A68631953F489A71A92726572C15A4C57FF90C" }));
            Assert.Contains("authored against a different native assembly", refused.InnerException.Message);
        }

        [Fact]
        public void SceneDefRegisteredWithItsTokens()
        {
            SceneDef scene = SceneCatalog.GetSceneDefFromSceneName(OathfallPlugin.SceneName);
            Assert.Same(OathfallPlugin.Scene, scene);
            Assert.True(scene.stageOrder == 1 && scene.sceneType == SceneType.Stage && !scene.validForRandomSelection);
            Assert.Equal("Oathfall", Language.GetString(scene.nameToken));
            Assert.Equal("The Fractured Crown", Language.GetString(scene.subtitleToken));
        }

        // In this order: a failed stage build switches the stage off for the rest of the process.
        [Fact]
        public void FirstStageForcedOnlyWhenEnabledBeforeAnyStageClearedAndItsLoaderFailsSafe()
        {
            Game.OathfallFirstStage = false;
            Assert.Equal("golemplains", Game.NewRun(null).nextStageScene.cachedName);
            Game.OathfallFirstStage = true;
            Assert.Equal("golemplains", Game.NewRun(null, 1).nextStageScene.cachedName);
            Assert.Equal(OathfallPlugin.SceneName, Game.NewRun(null).nextStageScene.cachedName);
            for (int i = 0; i < 20 && OathfallPlugin.LastBootstrapError == null; i++) Game.Step();
            Assert.Equal(OathfallPlugin.SceneName, OathfallPlugin.LoadedScene.name);
            Assert.Contains("Missing/already corrected mouth", OathfallPlugin.LastBootstrapError);
            Game.Step(3);
            Assert.False(OathfallPlugin.Enabled || NetworkServer.active);
        }

        [Fact]
        public void TerrainBuilderMakesTheStageMeshOfThePackagedR3()
        {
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
            SceneManager.UnloadSceneAsync(scene);
            Game.Step();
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
            byte[] cache = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(OathfallPlugin).Assembly.Location), "OathfallNavigation.bin"));
            if (changedByte >= 0) cache[changedByte] ^= 1;
            string path = Path.Combine(Game.Root, "navigation-test.bin");
            File.WriteAllBytes(path, cache);
            Scene scene = SceneManager.CreateScene(OathfallPlugin.SceneName);
            var owned = new GameObject("OathfallFullscaleDraft-r3");
            SceneManager.MoveGameObjectToScene(owned, scene);
            int ground = -1;
            Exception refused = Record.Exception(() => FullscaleNavAdapter.Build(scene, owned.transform, FullscaleNavPlan.FromR3(), result =>
            {
                bool imported = OathfallGraphCache.Import(path, identity, result);
                ground = result.groundGraph.GetNodeCount();
                return imported;
            }));
            Assert.Contains(error ?? "no silent Bake fallback", refused.Message);
            Assert.Equal(error == null ? 1 : -1, ground);
            SceneManager.UnloadSceneAsync(scene);
            Game.Step();
        }
    }
}
