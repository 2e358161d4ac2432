using System.IO;
using System.Linq;
using System.Reflection;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

// A host moderates its server from the chat: slash commands typed by the host (or a moderator) kick, ban and promote
// players in the lobby; bans and moderators go into the server settings (ServerSettings.txt) and hold at the next join.
// The start's lobby, hosted: the host's own player is the local client, other players join as further clients.
public class ServerModerationTests : TestWorld, System.IDisposable
{
    static string Settings => Application.persistentDataPath + "/ServerSettings.txt";
    static ulong Host => SteamUser.GetSteamID().m_SteamID;

    const string Lobby = "LobbyCanvas/DMManager/Lobby/";

    public ServerModerationTests()
    {
        StartGame();
        // the host's settings name it admin
        File.WriteAllText(Settings, JsonUtility.ToJson(new ServerInfo { name = "Sky Pirates", pvp = true, maxMass = 200000, maxPartCount = 2048, steamAdmins = new[] { Host } }, true));
        Do("click Canvas/Splash/Multiplayer", "frames 60", "click " + Lobby + "Main/Multiplayer/Host", "frames 60");
    }

    public new void Dispose() { Steamworks.GameServer.Shutdown(); base.Dispose(); }

    static void HostTypes(string line) => Do("type ChatCanvas/Chat/Input " + line, "frames 1");

    static ServerInfo Saved() => JsonUtility.FromJson<ServerInfo>(File.ReadAllText(Settings));

    static bool InLobby(lobbyPlayerManager p) => p && DMTeamManager.DMTM.lobbyPlayerManagers.Contains(p);

    [Fact]
    public void KickedPlayerMayComeBackButABannedOneIsSavedAndRefused()
    {
        var local = lobbyPlayerManager.localLobbyPM;
        Assert.Equal(2, local.permissionLevel); // named admin in the settings
        var (bobClient, bob) = Join("Bob", 42);
        Assert.True(InLobby(bob));

        HostTypes("/kick bo");
        Assert.False(bobClient.isConnected);
        Assert.False(InLobby(bob));

        (bobClient, bob) = Join("Bob", 42);
        Assert.True(bobClient.isConnected && InLobby(bob));
        HostTypes("/ban BOB");
        Assert.False(bobClient.isConnected);
        Assert.Equal(new ulong[] { 42 }, Saved().steamBans);
        Assert.Equal("Sky Pirates", Saved().name);

        (bobClient, bob) = Join("Bob", 42);
        Assert.False(bobClient.isConnected);
        Assert.False(InLobby(bob));
        var (annClient, ann) = Join("Ann", 7);
        Assert.True(annClient.isConnected && InLobby(ann));
        Assert.True(InLobby(local));
        NoErrors();
    }

    [Fact]
    public void PlayersCommandIsDroppedUntilTheAdminMakesHimModeratorAndOnlyAdminsPromote()
    {
        var (_, bob) = Join("Bob", 42);
        var (annClient, ann) = Join("Ann", 7);
        var (cyClient, cy) = Join("Cy", 9);
        Assert.Equal(0, bob.permissionLevel);

        bob.CmdSendChatMessage("/kick ann", bob.gameObject); // what his chat sends to the host
        EngineHost.RunFrame();
        Assert.True(annClient.isConnected);
        Assert.DoesNotContain(ChatLines(), l => l.Contains("kick")); // not passed on as chat either

        HostTypes("/mod bob");
        Assert.Equal(1, bob.permissionLevel);
        Assert.Equal(new ulong[] { 42 }, Saved().steamModerators);

        bob.CmdSendChatMessage("/mod cy", bob.gameObject); // promoting takes an admin
        EngineHost.RunFrame();
        Assert.Equal(0, cy.permissionLevel);
        Assert.Equal(new ulong[] { 42 }, Saved().steamModerators);

        bob.CmdSendChatMessage("/kick ann", bob.gameObject);
        EngineHost.RunFrame();
        Assert.False(annClient.isConnected);
        Assert.True(cyClient.isConnected);

        // the next time he joins, the saved rank is his again
        bob.connectionToClient.Disconnect();
        EngineHost.RunFrame();
        (_, bob) = Join("Bob", 42);
        Assert.Equal(1, bob.permissionLevel);
        NoErrors();
    }

    // In the world the host bans by Steam id: a player still loading in (his connection still holds his lobby player) is
    // dropped and the ban saved; what is not an id bans nobody.
    [Fact]
    public void InTheWorldBanIdDropsThePlayerWithThatSteamIdAndSavesIt()
    {
        Do("click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60", "click " + Lobby + "Captain/UseExampleShip", "frames 60",
           "click " + Lobby + "HostOptions/Launch", "frames 300", "click HUD/reconnectOverlay/SelectSpawn", "frames 5",
           "click HUD/Contracts/Deployment/Regions/Region(Clone)/Deploy", "frames 60");
        var (bobClient, _) = Join("Bob", 42); // joining the match under way
        var (annClient, _) = Join("Ann", 7);

        HostTypes("/banid bob");
        Assert.True(bobClient.isConnected);
        Assert.Empty(Saved().steamBans);

        HostTypes("/banid 42");
        Assert.False(bobClient.isConnected);
        Assert.True(annClient.isConnected);
        Assert.Equal(new ulong[] { 42 }, Saved().steamBans);
        NoErrors();
    }
}
