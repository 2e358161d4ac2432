using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public static class ServerBrowserAndCellTests
{
// The lobby's server browser (its launch and list are LobbyServerTests'): a row of another build's server refuses the join,
// and a join to an address with no host ends the way the game reports it. From the start.
public class Browser : EngineTest, System.IDisposable
{
    const string Lobby = "LobbyCanvas/DMManager/Lobby/";

    public Browser()
    {
        StartGame();
        Do("click Canvas/Splash/Multiplayer", "frames 60");
    }

    // The game server this process registered goes with the test (Steam keeps it process-wide).
    public new void Dispose() { Steamworks.GameServer.Shutdown(); base.Dispose(); }

    static bool Connecting => DMManager.mainMenu.attemptingConnectionButton.activeSelf;

    [Fact]
    public void ServerOfAnotherBuildIsListedButNotJoined()
    {
        Do("click " + Lobby + "ServerBrowser/Launch", "frames 60", "click " + Lobby + "ServerBrowser/Refresh", "frames 10");
        DMTeamManager.DMTM.version = "1.1"; // this browser's build
        Do("click " + Lobby + "ServerBrowser/Servers/ServerRow(Clone)", "frames 2");
        Assert.Contains("Version incompatible. Your version: 1.1 Server Version: 1.0", ChatLines());
        Assert.False(Connecting);
        NoErrors();
    }

    [Fact]
    public void JoiningAnAddressWithNoHostReportsItCouldNotConnect()
    {
        Do("type " + Lobby + "Main/IP 127.0.0.2", "click " + Lobby + "Main/Multiplayer/Join", "frames 1");
        Assert.True(Connecting);
        Do("frames 300");
        Assert.Contains("Could not connect to server: may be offline or on an unconfigured network", ChatLines());
        Assert.False(Connecting);
        Assert.False(NetworkClient.active);
        Assert.Equal("127.0.0.2", PlayerPrefs.GetString("lastIP"));
        NoErrors();
    }
}

// The floating origin: the world map (CellManager) recentres on the local player when the ship carrying it leaves
// the centre cell, moving every CellTransform back by whole cells; the ship's own cell follows its position.
// The start's airship prefab has no CellTransform yet (a recentre leaves its ship behind): this keeps its own wiring until it has.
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
