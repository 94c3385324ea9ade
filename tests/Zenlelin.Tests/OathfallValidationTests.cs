// The Oathfall validation harness's own rule. A test process carries neither --pantheon-validate nor a peer role, so
// Attach must add nothing; the harness is then added as Attach adds it, outside any session: the game is ready, but no
// host invites it, so that check fails, which ends the run with the RESULT FAIL line and a quit.
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Zenlelin.Pantheon.Oathfall;

namespace Zenlelin.Tests
{
    [Collection("Game")]
    public class OathfallValidationTests
    {
        public OathfallValidationTests() => Game.Shared();

        [Fact]
        public void AttachesOnlyWhenAskedAndAFailedCheckEndsTheRunWithResultFail()
        {
            Game.Leave();
            var plugin = new GameObject(OathfallPlugin.Guid);
            OathfallValidation.Attach(plugin);
            Assert.Null(plugin.GetComponent<OathfallValidation>());

            plugin.AddComponent<OathfallValidation>();
            string log = Path.Combine(Paths.BepInExRootPath, "oathfall-client-validation.txt");
            // The harness waits 120 s of real time for the host's invitation before it gives up.
            for (int frame = 0; frame < 16000 && !File.ReadLines(log).Last().StartsWith("RESULT"); frame += 500) Game.Step(500);
            string[] lines = File.ReadAllLines(log);
            Assert.Contains(lines, l => l.Contains("PASS STARTUP native catalogs and network manager ready"));
            Assert.Contains(lines, l => l.Contains("FAIL CLIENT host invitation received"));
            Assert.Equal("RESULT FAIL failures=1", lines.Last());
            Assert.True(Application.QuitRequested);
            Object.Destroy(plugin);
            Game.Step();
        }
    }
}
