using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The lobby's server browser (its launch and list are LobbyServerTests'): a row of another build's server refuses the join,
// and a join to an address with no host ends the way the game reports it. From the start.
public class ServerBrowserTests : EngineTest, System.IDisposable
{
    const string Lobby = "LobbyCanvas/DMManager/Lobby/";

    public ServerBrowserTests()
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
