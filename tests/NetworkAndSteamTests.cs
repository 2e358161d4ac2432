using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

// UNet host + commands, and the Steam-backed chat lobbies, through the game's own classes.
public class NetworkAndSteamTests : EngineTest
{
    readonly List<string> errors = new List<string>();

    public NetworkAndSteamTests()
    {
        EngineHost.Logged += (t, m) => { if (t == LogType.Exception || t == LogType.Error) errors.Add(m); };
        NewSession();
    }

    // SteamManager allows one SteamAPI init a process; each test (and each restart) is a session of its own.
    static void NewSession() => typeof(SteamManager).GetField("s_EverInialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

    // Quitting destroys the SteamManager, which shuts the Steam API down; the next run starts a new one.
    static void RestartSteam()
    {
        Object.Destroy(SteamManager.SafeInstance.gameObject);
        EngineHost.RunFrame();
        NewSession();
        new GameObject("SteamManager").AddComponent<SteamManager>();
        EngineHost.RunFrame();
    }

    // The input relay and the chat panel as the scene has them: a container of message lines, a channel label, an input field.
    static ChatManager Chat()
    {
        var actions = new InputActionAsset();
        var map = actions.AddActionMap("Player");
        foreach (var n in System.Enum.GetNames(typeof(UniversalControl))) map.AddAction(n);
        var input = new GameObject("Input");
        input.SetActive(false);
        input.AddComponent<PlayerInput>().actions = actions;
        Set(input.AddComponent<UniversalInput>(), "pi", input.GetComponent<PlayerInput>());
        input.SetActive(true);
        var root = new GameObject("Chat", typeof(RectTransform));
        root.SetActive(false);
        var cm = root.AddComponent<ChatManager>();
        cm.chatContainer = new GameObject("Messages", typeof(RectTransform));
        cm.chatContainer.transform.SetParent(root.transform, false);
        cm.chatRects = Enumerable.Range(0, 8).Select(i =>
        {
            var line = new GameObject("Line" + i, typeof(RectTransform), typeof(TextMeshProUGUI));
            line.transform.SetParent(cm.chatContainer.transform, false);
            return line.GetComponent<RectTransform>();
        }).ToArray();
        cm.chatMessages = new TextMeshProUGUI[cm.chatRects.Length];
        cm.lg = cm.chatContainer.AddComponent<VerticalLayoutGroup>();
        cm.ipf = new GameObject("ChatInput", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        cm.ipf.transform.SetParent(root.transform, false);
        cm.ipf.onEndEdit.AddListener(cm.SendChatMessage);
        var label = new GameObject("Channel", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(root.transform, false);
        Set(cm, "chatTypeText", label.GetComponent<TextMeshProUGUI>());
        root.SetActive(true);
        return cm;
    }

    void NoErrors() => Assert.True(errors.Count == 0, string.Join("\n", errors));

    static string[] Lines(ChatManager cm) => cm.chatMessages.Select(t => t.text).Where(s => !string.IsNullOrEmpty(s)).ToArray();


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
        var cm = Chat();
        EngineHost.RunFrames(5);
        return cm;
    }

    [Fact]
    public void ChatCreatesItsSteamGameLobbyAndJoinsGlobalChat()
    {
        var cm = SteamChat();
        Assert.Equal("build", SteamMatchmaking.GetLobbyData(cm.gameLobbyID, "gm"));
        var lines = Lines(cm);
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
        Assert.Contains("[Global]" + SteamFriends.GetPersonaName() + ": hello <noparse><</noparse>all>", Lines(cm));
        NoErrors();
    }

    [Fact]
    public void GlobalChatTurnedOffJoinsNoChatLobby()
    {
        PlayerPrefs.SetInt("showGlobalChat", -1);
        var cm = SteamChat();
        Assert.Equal("build", SteamMatchmaking.GetLobbyData(cm.gameLobbyID, "gm"));
        Assert.DoesNotContain("Creating chat lobby...", Lines(cm));
    }

    [Fact]
    public void StatSetButNeverStoredIsGoneAfterARestart()
    {
        new GameObject("SteamManager").AddComponent<SteamManager>();
        new GameObject("Tutorial").AddComponent<TutorialDisplay>(); // opening the tutorial counts, without StoreStats
        Assert.True(SteamUserStats.GetStat("tutorialMenusOpenned", out int opened) && opened == 1);
        RestartSteam();
        Assert.True(SteamUserStats.GetStat("tutorialMenusOpenned", out opened));
        Assert.Equal(0, opened);
    }
}
