using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        NotificationCenter.createNotification = null; // a new process: no notification center of an earlier test listens
        SettingsMenu.SettingsUpdateEvent = null; // nor an earlier test's hangar (a reset runs no OnDestroy, so its focus never unsubscribed)
        CatchErrors();
    }

    // Errors and exceptions the game logged (the engine logs what a frame or callback throws); a reset drops the hook.
    protected readonly List<string> errors = new List<string>();
    void Catch(LogType type, string message) { if (type == LogType.Error || type == LogType.Exception) errors.Add(message); }
    protected void CatchErrors() { EngineHost.Logged -= Catch; EngineHost.Logged += Catch; }
    protected void NoErrors() => Xunit.Assert.True(errors.Count == 0, string.Join("\n", errors));

    // The start as a player runs it: scene 0 (the hangar) from the start's scene builders, then its commands, one a line (README).
    protected static void StartGame()
    {
        SettingsMenu.SettingsUpdateEvent = null; // a new process: no builder of an earlier run listens to the settings
        typeof(SteamManager).GetField("s_EverInialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false); // a new process's Steam session
        SettingsMenu.SettingsUpdateEvent = null; // and no listeners left from the old world's objects
        Scenes.Register();
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
        EngineHost.RunFrames(2);
    }

    protected static void Do(params string[] lines) { foreach (var l in lines) Program.Command(l); }

    protected static string[] ChatLines() => ChatManager.chatManager.chatMessages.Select(t => t.text).Where(s => !string.IsNullOrEmpty(s)).ToArray();

    // The README's example session up to the deployment: a ship built and saved in the hangar, hosted, launched, deployed
    // (with another part in the Heavy Cannon's place if given).
    protected static void Deploy(string weapon = "Heavy Cannon")
    {
        var readme = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "../../../../README.md"));
        int first = Array.IndexOf(readme, "    click Canvas/Splash/Research");
        Do(readme.Skip(first).TakeWhile(l => l != "    screen").Select(l => l.Replace("Parts/Heavy Cannon", "Parts/" + weapon)).ToArray());
    }

    // The start's lobby up to the deployment, with the lobby's example ship (LobbyScene): hosted, a captain's slot taken with
    // that ship, launched, deployed into the world's spawn region.
    protected static void DeployExampleShip()
    {
        const string lobby = "LobbyCanvas/DMManager/Lobby/";
        Do("click Canvas/Splash/Multiplayer", "frames 60", "click " + lobby + "Main/Multiplayer/Host", "frames 60",
           "click " + lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60", "click " + lobby + "Captain/UseExampleShip", "frames 60",
           "click " + lobby + "HostOptions/Launch", "frames 300", "click HUD/reconnectOverlay/SelectSpawn", "frames 5",
           "click HUD/Contracts/Deployment/Regions/Region(Clone)/Deploy", "frames 300");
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
