using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public static class ServerBrowserAndCellTests
{
// The server browser lists what the game hosts, and a join to nobody ends the way the game reports it;
// wired as the lobby scene has them (SteamManager, chat, ServerBrowser, lobbyOverrides, DMManager, DMTeamManager).
public class Browser : TestWorld, System.IDisposable
{
    public Browser()
    {
        NewSteamSession();
        EngineHost.RegisterScene("build", () => { });
        EngineHost.RegisterScene("multiplayerLobby", LobbyWithBrowser);
        new GameObject("SteamManager").AddComponent<SteamManager>();
        InputRelay();
        SceneManager.LoadScene("multiplayerLobby");
        EngineHost.RunFrame();
        Chat();
        EngineHost.RunFrames(2);
    }

    // The game server this process registered goes with the test (Steam keeps it process-wide).
    public new void Dispose() { Steamworks.GameServer.Shutdown(); base.Dispose(); }

    // Scene "multiplayerLobby": the lobby (MultiplayerLobby) with its server browser panel.
    static void LobbyWithBrowser()
    {
        var dm = MultiplayerLobby();
        // the server browser panel: a row template (ServerJoinButton) under a scroll content, the filler line, host options
        var browser = UI("ServerBrowser", dm.transform);
        browser.SetActive(false);
        var ui = browser.AddComponent<ServerBrowserUI>();
        ui.contentContainer = UI("Content", browser.transform).GetComponent<RectTransform>();
        var row = EngineHost.NewPrefab("ServerRow", typeof(RectTransform), typeof(ServerJoinButton));
        row.GetComponent<RectTransform>().sizeDelta = new Vector2(400, 30);
        var sjb = row.GetComponent<ServerJoinButton>();
        sjb.serverName = Label("Name", row.transform); sjb.matchTimeDisplay = Label("Time", row.transform); sjb.playerCountDisplay = Label("Players", row.transform);
        ui.joinButtonProto = row;
        Set(ui, "fillerText", Label("NoServers", ui.contentContainer.transform));
        var serverName = UI("ServerName", browser.transform, typeof(InputField)).GetComponent<InputField>();
        serverName.onEndEdit.AddListener(ui.SetServerName);
        Set(ui, "serverNameField", serverName);
        Set(ui, "gameModeSelector", UI("ServerMode", browser.transform, typeof(Dropdown)).GetComponent<Dropdown>());
        Set(ui, "publicHostToggle", UI("PublicHost", browser.transform, typeof(Toggle)).GetComponent<Toggle>());
        Button("Refresh", browser.transform, ui.GetSteamLobbyList);
        Button("Launch", browser.transform, ui.LaunchServer);
        dm.serverBrowserUI = ui;
        browser.SetActive(true);
    }

    static GameObject Find(string path) => EngineHost.AllGameObjects.First(g => Path(g).EndsWith(path));
    static string Path(GameObject g) => g.transform.parent ? Path(g.transform.parent.gameObject) + "/" + g.name : g.name;

    static ServerJoinButton[] Rows() => DMManager.mainMenu.serverBrowserUI.contentContainer.GetComponentsInChildren<ServerJoinButton>();

    [Fact]
    public void PublicServerHostedByTheGameIsListedInTheServerBrowser()
    {
        Assert.Empty(Rows());
        System.IO.File.WriteAllText(Application.persistentDataPath + "/ServerSettings.txt", JsonUtility.ToJson(new ServerInfo { requireSteam = true }));
        UIHost.Type(Find("ServerBrowser/ServerName"), "Sky Pirates");
        UIHost.Click(Find("ServerBrowser/Launch"));
        EngineHost.RunFrames(5);
        Assert.True(NetworkServer.active && DMManager.mainMenu.startedSteamServer);

        UIHost.Click(Find("ServerBrowser/Refresh"));
        EngineHost.RunFrames(5);
        var row = Assert.Single(Rows());
        Assert.Equal("Sky Pirates", row.serverName.text);
        Assert.Equal("In Lobby", row.matchTimeDisplay.text);
        Assert.Equal("1", row.playerCountDisplay.text);
        Assert.Equal("127.0.0.1", row.ip);
        Assert.Equal("1.0", row.version);
        Assert.Equal("Archipelago", ServerBrowser.sb.steamServers.Single().map);
        Assert.False(Find("NoServers").activeSelf);

        // a browser of another build may not join it: the row says why and no connection is tried
        DMTeamManager.DMTM.version = "1.1";
        row.joinServer(); // the row's button (a prefab listener: not carried by Instantiate here)
        EngineHost.RunFrames(2);
        Assert.Contains("Version incompatible. Your version: 1.1 Server Version: 1.0", ChatLines());
        Assert.False(Find("DMManager/Connecting").activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void JoiningAnAddressWithNoHostReportsItCouldNotConnect()
    {
        UIHost.Type(Find("Main/IP"), "127.0.0.2");
        UIHost.Click(Find("Multiplayer/Join"));
        EngineHost.RunFrames(2);
        Assert.True(Find("DMManager/Connecting").activeSelf);

        EngineHost.RunFrames(300);
        Assert.Contains("Could not connect to server: may be offline or on an unconfigured network", ChatLines());
        Assert.False(Find("DMManager/Connecting").activeSelf);
        Assert.False(NetworkClient.active);
        Assert.Equal("127.0.0.2", PlayerPrefs.GetString("lastIP"));
        Assert.Empty(errors);
    }
}

// The floating origin: the world map (CellManager) recentres on the local player when the ship carrying it leaves
// the centre cell, moving every CellTransform back by whole cells; the ship's own cell follows its position.
public class WorldCells : TestWorld
{
    readonly CellManager cells;
    readonly shipManager ship;
    readonly playercontrol player;

    public WorldCells()
    {
        var gm = new GameObject("GMData").AddComponent<GMData>();
        gm.ceilingStart = 500;
        gm.waterBase = new GameObject("Water").AddComponent<UnityStandardAssets.Water.WaterBase>();
        cells = WorldMap(new Vector2Int(2, 2));
        // the local player with its camera, which the map follows
        var pc = HostPlayer();
        pc.camCon.pc = pc;
        ship = Ship(new Vector3(0, 100, 0), 0, -1, typeof(CellTransform)); // a CellTransform like the ship prefab
        ship.rb.isKinematic = true; // the test moves it
        ship.MarkDone();
        pc.SnapToPosition(new Vector3(0, 102, 0), ship.transform); // aboard: the ship is the player's platform
        EngineHost.RunFrame();
        cells.SetPlayer(pc.cam.transform); // as playercontrol.Start does for the local player
        player = pc;
        EngineHost.RunFrame();
    }

    // The ship flies to x, carrying the player (playercontrol rides its platform each frame).
    void Fly(float x)
    {
        ship.transform.position = new Vector3(x, 100, 0);
        player.RelocateOnPlatform(false);
        EngineHost.RunFrame();
    }

    [Fact]
    public void CrossingPastTheMarginShiftsTheWorldBackByACellAndTheShipKeepsItsNewCell()
    {
        var emptyCells = GameObject.Find("Empty Cell").transform; // CellManager's own CellTransform for the empty cells
        Assert.Contains(ship, cells.cellPropsGrid[0, 0].shipsInCell);

        Fly(540); // over the boundary (512 m) but inside the 10% margin: the ship changes cell, the world stays
        Assert.Equal(new Vector2Int(1, 0), ship.currentCell);
        Assert.Equal(Vector2Int.zero, cells.currentCell);
        Assert.Equal(540, ship.transform.position.x, 3);

        Fly(600); // past the margin: the centre moves one cell east and everything shifts 1024 m west
        Assert.Equal(new Vector2Int(1, 0), cells.currentCell);
        Assert.Equal(new Vector2Int(1, 0), GMData.GMDataScript.waterBase.cell);
        Assert.Equal(600 - 1024, ship.transform.position.x, 3);
        Assert.Equal(600 - 1024, player.transform.position.x, 3); // carried on the shifted ship
        Assert.Equal(-1024, emptyCells.position.x, 3);
        Assert.Equal(new Vector2Int(1, 0), ship.currentCell);
        Assert.Contains(ship, cells.cellPropsGrid[1, 0].shipsInCell);
        Assert.DoesNotContain(ship, cells.cellPropsGrid[0, 0].shipsInCell);

        Fly(-1000); // back west past the margin: the centre returns to the first cell
        Assert.Equal(Vector2Int.zero, cells.currentCell);
        Assert.Equal(24, ship.transform.position.x, 3);
        Assert.Equal(Vector2Int.zero, ship.currentCell);
        Assert.Equal(0, emptyCells.position.x, 3);
        Assert.Empty(errors);
    }
}
}
