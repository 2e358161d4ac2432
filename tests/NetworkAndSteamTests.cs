using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

// UNet host + commands, and the Steam-backed chat lobbies, through the game's own classes.
public class NetworkAndSteamTests : TestWorld
{
    public NetworkAndSteamTests()
    {
        NewSteamSession();
    }

    // Quitting destroys the SteamManager, which shuts the Steam API down; the next run starts a new one.
    static void RestartSteam()
    {
        Object.Destroy(SteamManager.SafeInstance.gameObject);
        EngineHost.RunFrame();
        NewSteamSession();
        new GameObject("SteamManager").AddComponent<SteamManager>();
        EngineHost.RunFrame();
    }

    // The world scene's managers, then a started host whose player carries the game's commands.
    static commands WorldHost()
    {
        EngineHost.RegisterScene("deathmatch", () =>
        {
            var world = new GameObject("GMData");
            world.SetActive(false);
            var gm = world.AddComponent<GMData>();
            gm.waterBase = world.AddComponent<UnityStandardAssets.Water.WaterBase>();
            gm.deathmatchManager = world.AddComponent<DeathmatchManager>();
            Set(gm.deathmatchManager, "timerText", world.AddComponent<Text>());
            Set(gm.deathmatchManager, "teamPointDisplays", new[] { new GameObject("Blue").AddComponent<Text>(), new GameObject("Red").AddComponent<Text>() });
            Set(gm.deathmatchManager, "captureNode", new GameObject("CaptureNode").transform);
            world.AddComponent<CellManager>();
            world.SetActive(true);
        });
        UnityEngine.SceneManagement.SceneManager.LoadScene("deathmatch");
        EngineHost.RunFrame();
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.playerPrefab = EngineHost.NewPrefab("Player", typeof(NetworkIdentity), typeof(commands));
        nm.StartHost();
        EngineHost.RunFrames(3);
        return nm.client.connection.playerControllers[0].gameObject.GetComponent<commands>();
    }

    [Fact]
    public void HostChatCommandRunsOnServerAndSyncsTimeOfDay()
    {
        var player = WorldHost();
        Assert.True(player.isServer && player.isClient && player.isLocalPlayer);
        Assert.Same(player, commands.cmds);
        player.CmdSendChatMessage("/tod 0.25", null, -1);
        Assert.Equal(0.25f, GMData.GMDataScript.GetTimeOfDay(), 3);
        NoErrors();
    }

    [Fact]
    public void DeathmatchPlayCountIsStoredInSteamStatsAndSurvivesARestart()
    {
        var server = WorldHost();
        new GameObject("SteamManager").AddComponent<SteamManager>();
        EngineHost.RunFrame();
        server.RpcStartDeathmatch(900, 0, 0);

        RestartSteam();
        server.RpcStartDeathmatch(900, 0, 0);

        Assert.True(SteamUserStats.GetStat("DMPlay", out int plays));
        Assert.Equal(2, plays);
        NoErrors();
    }

    static ChatManager SteamChat()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        new GameObject("SteamManager").AddComponent<SteamManager>();
        InputRelay();
        var cm = Chat();
        EngineHost.RunFrames(5);
        return cm;
    }

    [Fact]
    public void ChatCreatesItsSteamGameLobbyAndJoinsGlobalChat()
    {
        var cm = SteamChat();
        Assert.Equal("build", SteamMatchmaking.GetLobbyData(cm.gameLobbyID, "gm"));
        var lines = ChatLines();
        Assert.Contains("Creating chat lobby...", lines);
        Assert.Contains("Lobby of 1 entered!", lines);
        NoErrors();
    }

    [Fact]
    public void GlobalChatLineTravelsThroughTheSteamChatLobby()
    {
        var cm = SteamChat();
        UIHost.Type(cm.ipf.gameObject, "hello <all>");
        EngineHost.RunFrames(2);
        Assert.Contains("[Global]" + SteamFriends.GetPersonaName() + ": hello <noparse><</noparse>all>", ChatLines());
        NoErrors();
    }

    [Fact]
    public void GlobalChatTurnedOffJoinsNoChatLobby()
    {
        PlayerPrefs.SetInt("showGlobalChat", -1);
        var cm = SteamChat();
        Assert.Equal("build", SteamMatchmaking.GetLobbyData(cm.gameLobbyID, "gm"));
        Assert.DoesNotContain("Creating chat lobby...", ChatLines());
    }

}
