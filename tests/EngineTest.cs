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
        SettingsMenu.SettingsUpdateEvent = null; // a player's own listener outlives him when the network stopped first (playercontrol.OnDestroy unsubscribes only while isLocalPlayer)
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
        typeof(SteamManager).GetField("s_EverInialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false); // a new process's Steam session
        Scenes.Register();
        UnityEngine.Random.InitState(0); // the same rolls in every run
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
        EngineHost.RunFrames(2);
    }

    protected static void Do(params string[] lines) { foreach (var l in lines) Program.Command(l); }

    protected static string[] ChatLines() => ChatManager.chatManager.chatMessages.Select(t => t.text).Where(s => !string.IsNullOrEmpty(s)).ToArray();

    // The texts of the toasts on screen (NotificationCenter's popups).
    protected static string[] Notifications() => UnityEngine.Object.FindObjectsOfType<NotificationPopup>().Select(p => p.text.text).ToArray();

    // A session of the README: its indented lines from the one that is `first` (after the README's line that ends with `after`) up to
    // a `screen` or the block's end, one command a line.
    protected static List<string> Session(string first = "click Canvas/Splash/Research", string after = "") =>
        File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "../../../../README.md")).SkipWhile(l => !l.EndsWith(after)).SkipWhile(l => l.Trim() != first)
            .TakeWhile(l => l.StartsWith("    ") && l.Trim() != "screen").Select(l => l.Trim()).ToList();

    // The README's example session up to the deployment: a ship built and saved in the hangar, hosted, launched, deployed
    // (with another part in the Heavy Cannon's place if given).
    protected static void Deploy(string weapon = "Heavy Cannon") => Do(Session().Select(l => l.Replace("Parts/Heavy Cannon", "Parts/" + weapon)).ToArray());

    // The start's lobby up to the deployment, with the lobby's example ship (LobbyScene): hosted, a captain's slot taken with
    // that ship, launched, deployed into the world's spawn region.
    const string Lobby = "LobbyCanvas/DMManager/Lobby/";
    protected static readonly string[] ExampleShipDeployment = { "click Canvas/Splash/Multiplayer", "frames 60", "click " + Lobby + "Main/Multiplayer/Host", "frames 60",
        "click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60", "click " + Lobby + "Captain/UseExampleShip", "frames 60",
        "click " + Lobby + "HostOptions/Launch", "frames 300", "click HUD/reconnectOverlay/SelectSpawn", "frames 5",
        "click HUD/Contracts/Deployment/Regions/Region(Clone)/Deploy", "frames 300" };
    protected static void DeployExampleShip() => Do(ExampleShipDeployment);

    // The ship last saved in the hangar (autosave.ship, which the lobby's "Use Hangar Ship" takes): the lobby example ship's deck with a cargo pad
    // where its cannon was (175 wood, within the free 200), or with a cannon as well (205 wood).
    protected void HangarShipWithCargoPad(bool cannon)
    {
        var save = Scenes.LW.Save(new (int id, byte x, byte y, byte z)[] { (Parts.Hull, 24, 0, 24), (Parts.Hull, 23, 0, 24), (Parts.Hull, 22, 0, 24), (Parts.Hull, 22, 1, 24),
            (Parts.RespawnPod, 24, 1, 24), (Parts.Helm, 22, 2, 24), (Parts.Engine, 24, 0, 25), (Parts.Propeller, 24, 0, 23), (Parts.Pad, 24, 1, 23),
            (Parts.Balloon, 24, 2, 24), (Parts.Balloon, 24, 2, 25), (Parts.Cannon, 23, 1, 24) }.Take(cannon ? 12 : 11).ToArray());
        Directory.CreateDirectory(dataFolder);
        File.WriteAllBytes(Path.Combine(dataFolder, "autosave.ship"), Scenes.LW.ShipText(save).bytes);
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
