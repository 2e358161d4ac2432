using System;
using System.IO;
using UnityEngine;

// The engine stand-in is one process-wide world: tests run one at a time, each in a fresh world and data folder.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public abstract class EngineTest : IDisposable
{
    protected readonly string dataFolder = Path.Combine(Path.GetTempPath(), "airmen-test-" + Guid.NewGuid().ToString("N"));

    protected EngineTest()
    {
        Environment.SetEnvironmentVariable("AIRMEN_DATA", dataFolder);
        EngineHost.Reset();
    }

    public void Dispose()
    {
        EngineHost.Reset();
        Steamworks.SteamAPI.Shutdown();
        try { Directory.Delete(dataFolder, true); } catch (IOException) { }
    }
}
