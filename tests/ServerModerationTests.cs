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
// The lobby is wired as the lobby scene has it (lobbyOverrides, DMManager, DMTeamManager, the lobby player prefab, chat);
// the host's own player is the local client, other players join as further clients.
public class ServerModerationTests : TestWorld, System.IDisposable
{
    static string Settings => Application.persistentDataPath + "/ServerSettings.txt";
    static ulong Host => SteamUser.GetSteamID().m_SteamID;

    public ServerModerationTests()
    {
        NewSteamSession();
        // the game's build order: the lobby is scene 2 (ChatManager sends lobby chat through the lobby player there)
        EngineHost.RegisterScene("build", () => { });
        EngineHost.RegisterScene("deathmatch", () => new GameObject("EventSystem", typeof(EventSystem)));
        EngineHost.RegisterScene("multiplayerLobby", () => MultiplayerLobby());
        new GameObject("SteamManager").AddComponent<SteamManager>();
        InputRelay();
        // the host's settings name it admin
        File.WriteAllText(Settings, JsonUtility.ToJson(new ServerInfo { name = "Sky Pirates", steamAdmins = new[] { Host } }, true));
        SceneManager.LoadScene("multiplayerLobby");
        EngineHost.RunFrame();
        Chat();
        EngineHost.RunFrames(2);
        DMManager.mainMenu.host();
        EngineHost.RunFrames(5);
    }

    public new void Dispose() { Steamworks.GameServer.Shutdown(); base.Dispose(); }

    static void HostTypes(string line) { UIHost.Type(ChatManager.chatManager.ipf.gameObject, line); EngineHost.RunFrame(); }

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
        var (bobClient, _) = Join("Bob", 42);
        var (annClient, _) = Join("Ann", 7);
        SceneManager.LoadScene("deathmatch");
        EngineHost.RunFrame();
        var host = LocalPlayer(); // the host's own player in the world, its chat going through its commands
        host.cmds = new GameObject("host commands").AddComponent<commands>();
        host.cmds.pc = host;
        NetworkServer.Spawn(host.cmds.gameObject);
        EngineHost.RunFrame();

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
