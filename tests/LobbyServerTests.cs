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

    [Fact]
    public void CaptainPicksAFortOnceTheStockpilePaysForIt()
    {
        StartGame();
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key DownArrow down", "frames 600", "key DownArrow up");
        foreach (var part in new[] { "Respawn Chamber", "Teleporter", "Balloon" }) // a column: an air fort
            Do("key Tab", "click Canvas/PartMenus/PartsMenu/Depot/Parts/" + part, "key Tab", "key Mouse0");
        Do("type Canvas/PartMenus/Options/ShipName Keep", "click Canvas/PartMenus/Options/Save", "click Canvas/PartMenus/Options/Multiplayer", "frames 60",
           "click " + Lobby + "Main/Multiplayer/Host", "frames 60", "click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60",
           "click " + Lobby + "Captain/UseExampleShip", "frames 120", "click " + Lobby + "ShipReady/SelectFort", "frames 30",
           "type " + Lobby + "SelectShip/SavedShips/Search keep", "click " + Lobby + "SelectShip/SavedShips/Tiles/Layout/ShipTile(Clone)");
        Assert.Equal("<color=red>Cost Too High</color>", GameObject.Find("SavedShips/Select/Text").GetComponent<UnityEngine.UI.Text>().text);

        var haul = new int[QuestManager.qm.resourceStockpile.resources.Length]; // a banked haul of wood pays for fort and ship
        haul[CargoParcel.CargoItem.wood.CargoToIndex()] = 500;
        QuestManager.qm.AddToStockpile(haul, 0);
        Do("click " + Lobby + "SelectShip/SavedShips/Tiles/Layout/ShipTile(Clone)", "click " + Lobby + "SelectShip/SavedShips/Select", "frames 120");
        Assert.Contains("Fort selection success.", ChatLines());
        Assert.Equal(((SaveData3)AirshipGenerator.GetSaveFromFile("Keep")).objID, lobbyPlayerManager.localLobbyPM.fortSave.objID);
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
