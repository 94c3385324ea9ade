// The Oathfall validation harness's own rule. A test process carries neither --pantheon-validate nor a peer role, so
// Attach must add nothing; the harness is then added as Attach adds it, and with no survivor registered its first check
// fails, which ends the run with the RESULT FAIL line and a quit.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Zenlelin.Pantheon.Oathfall;

[Collection("Game")]
public class OathfallValidationTests : IDisposable
{
    public void Dispose() => HostLoop.Reset();

    [Fact]
    public void AttachesOnlyWhenAskedAndAFailedCheckEndsTheRunWithResultFail()
    {
        HostLoop.Reset();
        Paths.GameRootPath = Directory.CreateTempSubdirectory("oathfall-validation").FullName;
        var plugin = new GameObject(OathfallPlugin.Guid);
        OathfallValidation.Attach(plugin);
        Assert.Null(plugin.GetComponent<OathfallValidation>());

        plugin.AddComponent<OathfallValidation>();
        string log = Path.Combine(Paths.BepInExRootPath, "oathfall-client-validation.txt");
        // The harness waits 300 s of real time for the catalogs before it gives up.
        for (int frame = 0; frame < 16000 && !File.ReadLines(log).Last().StartsWith("RESULT"); frame += 500)
            for (int step = 0; step < 500; step++) HostLoop.Step();
        string[] lines = File.ReadAllLines(log);
        Assert.Contains(lines, l => l.Contains("FAIL STARTUP native catalogs and network manager ready"));
        Assert.Equal("RESULT FAIL failures=1", lines.Last());
        Assert.True(Application.QuitRequested);
    }
}
