using System.Linq;
using UnityEngine;
using Xunit;

// Late join: a player who joins a match already under way. His lobby player (he sits in the lobby when the host launches,
// or joins it after) takes a crew slot; when his client is ready in the world the server trades it for a game player and
// resyncs him (lobbyOverrides.OnServerReady -> DMTeamManager.readyPlayer -> commands.ResyncPlayer -> CompleteResync): the
// world's ships and players are sent, he is put on his captain's ship (LookForCaptainsShip -> RpcFinishResync) and the
// reconnect overlay gives way to "Sync complete!". Client RPCs run where they are called (no weaver), so the joining player
// is this process's own client (the host's local player); his captain is a remote player. The start's lobby and world.
public class LateJoinTests : TestWorld
{
    const string Lobby = "LobbyCanvas/DMManager/Lobby/";

    // The start's lobby, hosted.
    public LateJoinTests()
    {
        StartGame();
        Do("click Canvas/Splash/Multiplayer", "frames 60", "click " + Lobby + "Main/Multiplayer/Host", "frames 60");
    }

    [Fact]
    public void PlayerJoiningAMatchUnderWayIsResyncedOntoHisCaptainsShip()
    {
        // Ann captains crew 0 of team 0; this client's player joins her crew in the lobby, and the host launches
        var (_, ann) = Join("Ann", 7);
        ann.CmdSendCaptainRequest(ann.gameObject, 0, 0);
        lobbyPlayerManager.localLobbyPM.CmdSendCrewRequest(0, 0); // what his Join Crew sends (on this host the button says "A server cannot join games")
        Do("frames 1");
        Assert.Equal(0, lobbyPlayerManager.localLobbyPM.playerTeamNum);
        Do("click " + Lobby + "HostOptions/Launch", "frames 30"); // Ann's client loads the world first: the server spawns her ship
        var overlay = GameObject.Find("HUD/reconnectOverlay");
        Assert.NotNull(overlay); // this client's resync started
        for (int i = 0; i < 60 * 30 && !ChatLines().Contains("Sync complete!"); i++) EngineHost.RunFrame();

        Assert.Contains("Sync complete!", ChatLines());
        var captain = GMData.GMDataScript.teamData[0].livingPlayers.Single(p => p.isCaptain);
        Assert.Equal("Ann", captain.alias);
        Assert.Same(captain.pc.originalHomeShip, playercontrol.localPC.homeShip);
        Assert.True(playercontrol.localPC.cmds.reconnectCompleted);
        Assert.False(overlay.activeSelf);
        // Ann's own resync ends with RpcFinishResync(her ship), meant for her client: without a weaver it runs on this host's copy of her
        // player, whose first-person rig (fpam) only a local player sets up, and dropAll throws there (TestWorld.WithPlayers).
        Assert.True(errors.All(e => e.Contains("playerInventory.dropAll")), string.Join("\n", errors));
    }

    // In a battle (no captains joining in progress) a crewman who drops after the launch and reconnects is put back in the crew
    // he launched with, his role locked (ReassumeRole, from the positions saved at launch), and a captain in his captain's seat;
    // a newcomer gets no role.
    [Fact]
    public void CrewmanAndCaptainReconnectingToALaunchedBattleRetakeTheirLockedSlots()
    {
        DMTeamManager.DMTM.ServerSetGameMode(1);
        var (annClient, ann) = Join("Ann", 7);
        ann.CmdSendCaptainRequest(ann.gameObject, 0, 0);
        var (cyClient, cy) = Join("Cy", 9);
        cy.CmdSendCrewRequest(0, 0);
        lobbyPlayerManager.localLobbyPM.CmdSendCrewRequest(0, 0); // this client's player in her crew too
        EngineHost.RunFrame();
        Assert.Equal(0, cy.playerTeamNum);
        Do("click " + Lobby + "HostOptions/Launch", "frames 30");

        cyClient.Disconnect();
        EngineHost.RunFrame();
        (_, cy) = Join("Cy", 9);
        var (_, dee) = Join("Dee", 11);

        Assert.Equal((0, 0), (cy.playerTeamNum, cy.playerCaptainNum));
        Assert.True(cy.roleLocked);
        Assert.Contains(cy, DMTeamManager.DMTM.teamData.GetCrew(0, 0));
        Assert.Equal(-1, dee.playerTeamNum);
        Assert.False(dee.roleLocked);

        annClient.Disconnect();
        EngineHost.RunFrame();
        (_, ann) = Join("Ann", 7);
        Assert.Equal((0, 0), (ann.playerTeamNum, ann.playerCaptainNum));
        Assert.True(ann.IsCaptain());
        NoErrors();
    }
}
