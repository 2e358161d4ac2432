using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The lobby of the start: the server browser (launch, Steam list, join), the captain's saved-ship choice, AI crews,
// and the start run as the dedicated server, driven with the start's own commands.
public class LobbyServerTests : EngineTest, System.IDisposable
{
    const string Lobby = "LobbyCanvas/DMManager/Lobby/";

    public new void Dispose() { Steamworks.GameServer.Shutdown(); base.Dispose(); }

    [Fact]
    public void LaunchedServerIsListedByNameAndJoinedFromTheList()
    {
        StartGame();
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Multiplayer", "frames 60",
           "type " + Lobby + "ServerBrowser/ServerName Sky Pirates", "click " + Lobby + "ServerBrowser/Launch", "frames 60",
           "click " + Lobby + "ServerBrowser/Refresh", "frames 10");
        var row = DMManager.mainMenu.serverBrowserUI.contentContainer.GetComponentsInChildren<ServerJoinButton>().Single();
        Assert.Equal(("Sky Pirates", "In Lobby", "127.0.0.1"), (row.serverName.text, row.matchTimeDisplay.text, row.ip));

        Do("click " + Lobby + "ServerBrowser/Servers/ServerRow(Clone)", "frames 120");
        Assert.True(NetworkManager.singleton.IsClientConnected());
        Assert.Equal("127.0.0.1", PlayerPrefs.GetString("lastIP"));
        Do("frames 400");
        Steamworks.SteamMatchmaking.GetLobbyGameServer(ChatManager.chatManager.gameLobbyID, out uint ip, out _, out _);
        Assert.Equal("127.0.0.1", ServerBrowser.ipToString(ip)); // the address a friend joining the host's Steam lobby is sent to
        NoErrors();
    }

    [Fact]
    public void CaptainPicksASavedShipAndAShipFailingVerificationIsRefused()
    {
        StartGame();
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key DownArrow down", "frames 600", "key DownArrow up",
           "key Mouse0", "type Canvas/PartMenus/Options/ShipName Raft", "click Canvas/PartMenus/Options/Save",
           "click Canvas/PartMenus/Options/Multiplayer", "frames 60", "click " + Lobby + "Main/Multiplayer/Host", "frames 60",
           "click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60", "click " + Lobby + "Captain/SavedShip", "frames 30",
           "type " + Lobby + "SelectShip/SavedShips/Search raft", "click " + Lobby + "SelectShip/SavedShips/Tiles/Layout/ShipTile(Clone)",
           "click " + Lobby + "SelectShip/SavedShips/Select", "frames 60");
        Assert.Contains("Verification Failed: Ship has no respawn chambers!", ChatLines());
        Assert.True(DMTeamManager.DMTM.ExpeditionMenus[3].activeSelf);

        Do("type " + Lobby + "SelectShip/SavedShips/Search skiff", "click " + Lobby + "SelectShip/SavedShips/Tiles/Layout/ShipTile(Clone)",
           "click " + Lobby + "SelectShip/SavedShips/Select", "frames 120");
        var skiff = (SaveData3)AirshipGenerator.GetSaveFromFile("Ex Skiff");
        Assert.Equal(skiff.objID, DMTeamManager.DMTM.teamData.GetShip(0, 0).objID);
        Assert.True(DMTeamManager.DMTM.ExpeditionMenus[4].activeSelf);
        NoErrors();
    }

    // Keys held: each "<key> <frames>" pressed for that many frames, let go, then 20 frames; lines repeated n times.
    static string[] Hold(params string[] keys) => keys.Select(k => k.Split(' ')).SelectMany(k => new[] { $"key {k[0]} down", "frames " + k[1], $"key {k[0]} up", "frames 20" }).ToArray();
    static string[] Times(int n, params string[] lines) => Enumerable.Repeat(lines, n).SelectMany(l => l).ToArray();
    static string[] EachSlot(params string[] lines) => new[] { 1, 2, 3 }.SelectMany(n => new[] { "key Alpha" + n, "frames 60" }.Concat(lines)).ToArray();

    [Fact]
    public void CaptainPicksAFortPaidForWithWoodBroughtFromTheWorld()
    {
        StartGame();
        Deploy("Cargo Pad"); // a new player's ship (free) with a cargo pad, over the home isle
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        Do(Hold("LeftArrow 521", "W 60", "W 30")); // to the tree on the spur
        Do(Times(9, "key Mouse0", "frames 60")); // four wood parcels drop on its north side
        Do(Hold("LeftArrow 1042")); Do("key C down"); Do(Times(3, "key E", "frames 30")); // crouched, three taken
        Do("key C up"); Do(Hold("A 23")); Do("key C down"); Do(EachSlot(Hold("E 70"))); // into the refinery
        Do("key C up"); Do(Hold("A 25", "W 50", "RightArrow 521")); Do("key C down", "frames 1200"); Do(Times(3, "key E", "frames 30")); // its hatch: petrified wood
        Do("key C up"); Do(Hold("A 16", "W 35")); Do("key C down"); Do(EachSlot("key E", "frames 60")); // stored on the ship's pad
        Do("key C up"); Do(Hold("RightArrow 521", "W 30", "A 10")); Do("key C down", "frames 30", "key E", "frames 30"); // the fourth wood parcel
        Do("key C up"); Do(Hold("LeftArrow 1042", "W 30", "D 10", "RightArrow 521")); Do("key C down", "frames 30", "key Alpha1", "frames 60", "key E", "frames 60");
        Do("click HUD/Hud/Fort/Resupply", "frames 2", "click HUD/Contracts/Deployment/extractionButton", "frames 600", "key Tab");
        Assert.Equal(300, QuestManager.qm.resourceStockpile.resources[CargoParcel.CargoItem.wood.CargoToIndex()]); // 3 x 90 + 30, banked

        Do("click Canvas/Splash/Build", "key DownArrow down", "frames 600", "key DownArrow up");
        foreach (var (name, parts) in new[] { ("Keep", new[] { "Respawn Chamber", "Teleporter", "Balloon" }), ("Raft", new[] { "Respawn Chamber", "Balloon" }) })
        {
            Do("click Canvas/PartMenus/Options/Dismantle");
            foreach (var part in parts) // a column: an air fort, then the cheapest ship
                Do("key Tab", "click Canvas/PartMenus/PartsMenu/Depot/Parts/" + part, "key Tab", "key Mouse0");
            Do("type Canvas/PartMenus/Options/ShipName " + name, "click Canvas/PartMenus/Options/Save");
        }
        Do("click Canvas/PartMenus/Options/Multiplayer", "frames 60", "click " + Lobby + "Main/Multiplayer/Host", "frames 60",
           "click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60", "click " + Lobby + "Captain/UseHangarShip", "frames 120",
           "click " + Lobby + "ShipReady/SelectFort", "frames 30", "type " + Lobby + "SelectShip/SavedShips/Search keep",
           "click " + Lobby + "SelectShip/SavedShips/Tiles/Layout/ShipTile(Clone)");
        Assert.Equal("280", GameObject.Find("SavedShips/Cost").GetComponent<UnityEngine.UI.Text>().text.Trim()); // the raft's 40, the fort's 80 three times
        Do("click " + Lobby + "SelectShip/SavedShips/Select", "frames 120");
        Assert.Contains("Fort selection success.", ChatLines());
        Assert.Equal(((SaveData3)AirshipGenerator.GetSaveFromFile("Keep")).objID, lobbyPlayerManager.localLobbyPM.fortSave.objID);

        Do("click " + Lobby + "HostOptions/Launch", "frames 300", "click HUD/reconnectOverlay/SelectSpawn", "frames 5", "click HUD/Contracts/Deployment/Regions/Region(Clone)/Deploy", "frames 300");
        Assert.Equal(2, GameObject.FindObjectsOfType<shipManager>().Count(s => s.IsDone() && s.playerFortress == s.sProps.parts.Length > 2)); // the fort and the raft
        Assert.Equal(60, QuestManager.qm.resourceStockpile.resources[CargoParcel.CargoItem.wood.CargoToIndex()]); // the fort's 80 three times; the raft within the free 200
        NoErrors();
    }

    [Fact]
    public void HostAddsAnAICaptainWithItsShipToATeam()
    {
        StartGame();
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Multiplayer", "frames 60", "click " + Lobby + "Main/Multiplayer/Host", "frames 120",
           "click " + Lobby + "Roles/AIMenu/AddAI", "frames 60");
        var captain = DMTeamManager.DMTM.teamData.GetCaptain(0, 0);
        Assert.Equal("ai", captain.tag);
        var ai = captain.GetComponent<AILobbyPlayer>();
        Assert.Equal("AI: Angler", ai.pb.nameTag.text);
        Assert.Equal(ai.GetShipSave().objID, DMTeamManager.DMTM.teamData.GetShip(0, 0).objID);

        Do("click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60", "click " + Lobby + "Captain/UseExampleShip", "frames 60", "click " + Lobby + "HostOptions/Launch",
           "frames 300", "click HUD/reconnectOverlay/SelectSpawn", "frames 5", "click HUD/Contracts/Deployment/Regions/Region(Clone)/Deploy", "frames 700");
        Assert.DoesNotContain(GameObject.FindObjectsOfType<shipManager>(), s => s.isAI); // the host took the AI's seat: the AI left, its ship with it
        NoErrors();
    }
}

// The start run as the dedicated server build: a server with no local client, listed on Steam under the name in
// ServerSettings.txt; when the match ends it resets: it starts its own executable again (-batchmode -nographics) and quits.
public class DedicatedServerTests : EngineTest
{
    [Fact]
    public void ServerListsItselfAndWhenTheMatchEndsRestartsItsOwnExecutable()
    {
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "ServerSettings.txt"), "{\"name\":\"Sky Pirates\"}");
        var start = new ProcessStartInfo(AppContext.BaseDirectory.Replace("/tests/", "/example/") + "example", "-batchmode -nographics")
            { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dataFolder };
        start.Environment["AIRMEN_DATA"] = dataFolder;
        using var server = Process.Start(start);
        server.StandardInput.Write("frames 300\ntype ChatCanvas/Chat/Input /end\nframes 1200\n");
        server.StandardInput.Close(); // the relaunched server reads no input: it runs its fixed frames and ends
        var log = server.StandardOutput.ReadToEnd(); // to the end: the relaunched server writes here too, until it ends
        Assert.True(server.WaitForExit(60000));
        Assert.Equal(0, server.ExitCode);
        var first = log.Substring(0, log.IndexOf("resetting lobby"));
        Assert.Contains("delayed launch", first); // DMTeamManager's headless branch: server, not client
        Assert.Contains("Steam game server listed: \"Sky Pirates\" (dedicated)", first);
        Assert.Contains("Steam game server listed: \"Sky Pirates\"", log.Substring(first.Length)); // the relaunched one
    }
}
