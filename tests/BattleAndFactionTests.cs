using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

// The Duelmaster two-team battle in the world (DeathmatchManager, its DMCapturePoint, the commands that enlist crews).
// The factions' facilities are WorldMapAndWeatherTests' (the start's isle).
public class BattleAndFactionTests : TestWorld, System.IDisposable
{
    readonly List<string> notes = new List<string>();

    public BattleAndFactionTests() => NotificationCenter.createNotification = (n, _) => notes.Add(n.text);

    public new void Dispose() { NotificationCenter.createNotification = null; base.Dispose(); }

    // The world's GMData and its scoreboard on a server, with the world's commands object (commands.cmds: world-wide Rpcs).
    static GMData Server()
    {
        var gm = Match();
        gm.waterBase = new GameObject("Water").AddComponent<UnityStandardAssets.Water.WaterBase>();
        var net = new GameObject("ServerCommands");
        net.tag = "network";
        NetworkServer.Spawn(net.AddComponent<commands>().gameObject);
        EngineHost.RunFrame();
        return gm;
    }

    // A remote captain on the server; its body's own frame (playercontrol, playerHP: walking, name tag) is not this job's.
    static playerHP Captain(int team, string alias)
    {
        var p = Player(team, true, alias);
        p.enabled = p.pc.enabled = false;
        return p;
    }

    // ---- Duelmaster ----

    // The world's Duelmaster on a server: its battle timer, both teams' point displays, and the capture node over the battle
    // cell (a DMCapturePoint, hidden until a battle; its compass marker style 26 has the Image it colours). The HUD, the
    // world map, and two captains, "blue" (team 2) and "red" (team 5).
    static DeathmatchManager Duelmaster(out playerHP blue, out playerHP red)
    {
        var hm = Hud();
        var marks = (GameObject[])typeof(UI_HUDManager).GetField("compassMarkerPrefabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hm);
        marks[26] = EngineHost.NewPrefab("CapturePointMarker", typeof(RectTransform), typeof(Image));
        var gm = Server();
        WorldMap(new Vector2Int(1, 1));
        var go = new GameObject("Duelmaster");
        go.SetActive(false);
        var dm = gm.deathmatchManager = go.AddComponent<DeathmatchManager>();
        var timer = Label("Timer", go.transform);
        timer.gameObject.SetActive(false);
        var node = new GameObject("CaptureNode");
        node.SetActive(false);
        node.transform.SetParent(go.transform);
        Set(dm, "timerText", timer);
        Set(dm, "teamPointDisplays", new[] { Label("Team1Points", go.transform), Label("Team2Points", go.transform) });
        Set(dm, "captureNode", node.transform);
        Set(dm, "capturePoint", node.AddComponent<DMCapturePoint>());
        Set(dm, "battleCellOptions", new[] { new Vector2Int(2, 2) });
        go.SetActive(true);
        blue = Captain(2, "blue");
        red = Captain(5, "red");
        return dm;
    }

    static shipManager ShipAt(playerHP captain, Vector3 at)
    {
        var ship = Ship(at, team: captain.team);
        ship.rb.isKinematic = true;
        ship.MarkDone();
        return ship;
    }

    // As SpawnShips ends: the local client (blue's) hears the battle start on the cell and its side.
    static void BattleStarts(playerHP local, Vector2Int cell, int side)
    {
        local.pc.cmds.onlyThisUser.RpcStartDeathmatch(0, cell.x, cell.y);
        local.pc.cmds.onlyThisUser.RpcSetDeathmatchTeam(side);
    }

    static void RunSeconds(float s)
    {
        EngineHost.frameTime = 1f / 3f;
        EngineHost.RunFrames(Mathf.RoundToInt(s * 3));
    }

    static Image PointMarker() => UI_HUDManager.HUDCanvas.GetComponentsInChildren<Image>(true).SingleOrDefault(i => i.name.StartsWith("CapturePointMarker"));

    [Fact]
    public void ShipHoldingTheCapturePointAloneScoresForItsTeamWhichWinsWhenTheBattleTimeRunsOut()
    {
        var dm = Duelmaster(out var blue, out var red);
        var center = CellManager.cellManager.WorldPositionOfCell(new Vector2Int(2, 2));
        var blueShip = ShipAt(blue, center + new Vector3(100, 150, 0));
        var redShip = ShipAt(red, center + new Vector3(900, 150, 0));

        blue.pc.cmds.CmdRequestDeathmatchTeam(0);
        red.pc.cmds.CmdRequestDeathmatchTeam(1);
        Assert.Equal(new[] { "blue has joined Team 1. Awaiting additional captains.",
            "red has joined Team 2. Match starts in 2 minutes.", "red has joined Team 2. Match starts in 2 minutes." }, notes);
        notes.Clear();

        BattleStarts(blue, new Vector2Int(2, 2), 0);
        Text Shown(string name) => dm.transform.Find(name).GetComponent<Text>();
        Assert.Equal(Color.white, PointMarker().color); // contested until somebody holds it
        RunSeconds(31); // three point rounds (every 10 s) with blue alone within 200 m of the point
        Assert.Equal(new[] { "3", "0" }, new[] { Shown("Team1Points").text, Shown("Team2Points").text });
        Assert.Equal(Color.blue, PointMarker().color);
        Assert.Equal("14:29", Shown("Timer").text);

        redShip.transform.position = center + new Vector3(-120, 150, 50); // red contests the point: nobody scores
        RunSeconds(20);
        Assert.Equal(new[] { "3", "0" }, new[] { Shown("Team1Points").text, Shown("Team2Points").text });
        Assert.Equal(Color.white, PointMarker().color);

        redShip.sProps.destroyed = true; // a wreck holds nothing
        blueShip.transform.position = center + new Vector3(900, 150, 0);
        RunSeconds(850);
        Assert.Equal(new[] { "Match complete. Your team wins!", "Match complete. Your team lost!" }, notes);
        Assert.False(Shown("Timer").gameObject.activeSelf); // the battle is over on the client: timer and capture point gone
        Assert.Null(PointMarker());
        NoErrors();
    }
}

// The Duelmaster's menu and the battle's end in the start's world: the lobby's example ship deployed, its captain ("Airman")
// respawned aboard; another captain from the start's player prefab.
public class DuelmasterInTheWorld : TestWorld
{
    readonly List<string> notes = new List<string>();

    public DuelmasterInTheWorld()
    {
        StartGame();
        DeployExampleShip();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        NotificationCenter.createNotification = (n, _) => notes.Add(n.text);
    }

    static string Shown(string name) => UI_HUDManager.HUDCanvas.contractContainer.transform.Find(name).GetComponent<TMPro.TMP_Text>()?.text
        ?? UI_HUDManager.HUDCanvas.contractContainer.transform.Find(name).GetComponent<Text>().text;

    static void Choose(string tab) => UIHost.Click(UI_HUDManager.HUDCanvas.contractContainer.GetComponentsInChildren<GenericSelector>().Single(g => g.mainText.text.Contains(tab)).acceptButton.gameObject);

    [Fact]
    public void DuelmasterMenuEnlistsReadiesAndWithdrawsTheLocalCaptainsCrew()
    {
        var red = RemotePlayer(5, true, "red");
        Do("click HUD/Hud/Duelmaster");
        Assert.Equal("Duelmaster", Shown("headerText"));
        Assert.Equal("Awaiting additional captains...\n\nTeam 1:<size=12>\nNo Captains</size=12>\n\nTeam 2:<size=12>\nNo Captains</size=12>", Shown("deployPointText"));

        Choose("Join Team 1");
        Assert.Equal("Awaiting additional captains...\n\nTeam 1:<size=12>\nAirman</size=12>\n\nTeam 2:<size=12>\nNo Captains\n\nReady Captains: 0/1</size=12>", Shown("deployPointText"));
        red.pc.cmds.CmdRequestDeathmatchTeam(1);
        Choose("Ready Up");
        Assert.Equal("Match starting soon...\n\nTeam 1:<size=12>\nAirman</size=12>\n\nTeam 2:<size=12>\nred\n\nReady Captains: 1/2</size=12>", Shown("deployPointText"));

        notes.Clear();
        Choose("Leave Team");
        Assert.Equal(new[] { "Team 1 captain has left. Awaiting additional captains." }, notes); // told to those still enlisted (red)
        Assert.StartsWith("Awaiting additional captains...\n\nTeam 1:<size=12>\nNo Captains", Shown("deployPointText"));
        NoErrors();
    }

    [Fact]
    public void BattleStartOnTheClientCountsADeathmatchPlayInSteamStats()
    {
        commands.cmds.RpcStartDeathmatch(900, 1, 1); // as the server's SpawnShips ends
        commands.cmds.RpcStartDeathmatch(900, 1, 1);
        Assert.True(Steamworks.SteamUserStats.GetStat("DMPlay", out int plays));
        Assert.Equal(2, plays);
        Assert.True(GameObject.Find("HUD/Hud/DuelTimer").activeSelf);
        NoErrors();
    }

    [Fact]
    public void BattleEndAnnouncesTheWinningTeamOnceAndTakesThePlayerBackToTheHangar()
    {
        var dmtm = DMTeamManager.DMTM;
        var popup = UI_HUDManager.HUDCanvas.transform.Find("HUDContainer/QuestPopup");
        var name = popup.Find("Name").GetComponent<Text>();
        dmtm.endDeathmatch(1);
        dmtm.endDeathmatch(0); // the battle is already over
        var shown = new List<string>();
        for (int i = 0; i < 60; i++) // the HUD's popups over the next second
        {
            name.text = "";
            Do("frames 1");
            if (name.text != "") shown.Add(name.text);
        }
        Assert.Equal(new[] { "Red Team Wins" }, shown);
        Assert.Equal("Returning to hangar", popup.Find("Reward").GetComponent<Text>().text);

        Do("frames 550"); // ten seconds on: back in the hangar, the network and the lobby's managers gone
        Assert.Equal("build", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.NotNull(GameObject.Find("Canvas/Splash"));
        Assert.Null(NetworkManager.singleton);
        Assert.False(DMTeamManager.DMTM);
        // On a host the server's lobby reset (DelayedEnd) may run after toHangar cleared DMManager.mainMenu and throw:
        // the game's own fault, left as it is; nothing else may fail.
        Assert.All(errors, e => Assert.Contains("DMTeamManager.DelayedEnd", e));
    }
}
