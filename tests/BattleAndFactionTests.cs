using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

// The Duelmaster's two-team battle in the start's world (DeathmatchManager, its DMCapturePoint, the commands that enlist crews):
// the lobby's example ship deployed, its captain ("Airman") respawned aboard; another captain ("red", his ship the lobby's) joined his lobby.
// The factions' facilities are WorldMapAndWeatherTests' (the start's isle).
public class DuelmasterInTheWorld : TestWorld
{
    readonly List<string> notes = new List<string>();
    readonly playerHP red;

    public DuelmasterInTheWorld()
    {
        StartGame();
        red = WithPlayers(ExampleShipDeployment, ("red", 5, true))[0]; // captain of another crew
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        NotificationCenter.createNotification = (n, _) => notes.Add(n.text);
    }

    static string Shown(string name) => UI_HUDManager.HUDCanvas.contractContainer.transform.Find(name).GetComponent<TMPro.TMP_Text>()?.text
        ?? UI_HUDManager.HUDCanvas.contractContainer.transform.Find(name).GetComponent<Text>().text;

    static void Choose(string tab) => UIHost.Click(UI_HUDManager.HUDCanvas.contractContainer.GetComponentsInChildren<GenericSelector>().Single(g => g.mainText.text.Contains(tab)).acceptButton.gameObject);

    static Image PointMarker() => UI_HUDManager.HUDCanvas.GetComponentsInChildren<Image>(true).SingleOrDefault(i => i.name.StartsWith("CapturePointMarker"));

    static string Duel(string path) => GameObject.Find("HUD/Hud/DuelTimer" + path).GetComponent<Text>().text; // the battle timer and its points

    static void RunSeconds(float s)
    {
        EngineHost.frameTime = 1 / 3f;
        EngineHost.RunFrames(Mathf.RoundToInt(s * 3));
        EngineHost.frameTime = 1 / 60f;
    }

    [Fact]
    public void ShipHoldingTheCapturePointAloneScoresForItsTeamWhichWinsWhenTheBattleTimeRunsOut()
    {
        var redShip = red.pc.originalHomeShip;
        redShip.transform.position = new Vector3(600, 150, 0);
        Do("frames 120", "click HUD/Hud/Duelmaster");
        Choose("Join Team 1");
        red.pc.cmds.CmdRequestDeathmatchTeam(1);
        redShip.rb.isKinematic = true; // held where it is put
        Assert.Contains("red has joined Team 2. Match starts in 2 minutes.", notes);
        Do("click HUD/Contracts/Deployment/Close");

        commands.cmds.RpcStartDeathmatch(0, 0, 0); // as the server's SpawnShips ends: the battle on the home isle's cell, where the host's ship hangs
        playercontrol.localPC.cmds.onlyThisUser.RpcSetDeathmatchTeam(0);
        Assert.Equal(Color.white, PointMarker().color); // contested until somebody holds it
        RunSeconds(31); // three point rounds (every 10 s) with blue alone within 200 m of the point
        Assert.Equal(new[] { "3", "0" }, new[] { Duel("/Team1Points"), Duel("/Team2Points") });
        Assert.Equal(Color.blue, PointMarker().color);
        Assert.Equal("14:29", Duel(""));

        redShip.transform.position = new Vector3(-120, 150, 50); // red contests the point: nobody scores
        RunSeconds(20);
        Assert.Equal(new[] { "3", "0" }, new[] { Duel("/Team1Points"), Duel("/Team2Points") });
        Assert.Equal(Color.white, PointMarker().color);

        redShip.sProps.destroyed = true; // a wreck holds nothing
        RunSeconds(850);
        Assert.Contains("Match complete. Your team wins!", notes);
        Assert.False(GameObject.Find("HUD/Hud/DuelTimer")); // the battle is over on the client: timer and capture point gone
        Assert.Null(PointMarker());
        NoErrors();
    }

    [Fact]
    public void DuelmasterMenuEnlistsReadiesAndWithdrawsTheLocalCaptainsCrew()
    {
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
        Choose("Join Team 1"); // back, not ready until he readies again
        Assert.EndsWith("Ready Captains: 0/2</size=12>", Shown("deployPointText"));
        Choose("Ready Up");
        Assert.EndsWith("Ready Captains: 1/2</size=12>", Shown("deployPointText"));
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
