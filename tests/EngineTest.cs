using System;
using System.IO;
using System.Reflection;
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

    // Sets a serialized field, public or private, the way a scene or prefab file does.
    protected static void Set(object o, string field, object value)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) { f.SetValue(o, value); return; }
        }
        throw new MissingFieldException(o.GetType().Name, field);
    }

    public void Dispose()
    {
        EngineHost.Reset();
        Steamworks.SteamAPI.Shutdown();
        try { Directory.Delete(dataFolder, true); } catch (IOException) { }
    }
}
