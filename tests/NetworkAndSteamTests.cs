using Steamworks;
using UnityEngine;
using Xunit;

// The chat's Steam lobbies (its game lobby and the global chat lobby), from the start's hangar.
public class NetworkAndSteamTests : EngineTest
{
    [Fact]
    public void ChatCreatesItsSteamGameLobbyAndAGlobalLineTravelsThroughTheChatLobby()
    {
        StartGame();
        Do("frames 5");
        Assert.Equal("build", SteamMatchmaking.GetLobbyData(ChatManager.chatManager.gameLobbyID, "gm"));
        Assert.Contains("Creating chat lobby...", ChatLines());
        Assert.Contains("Lobby of 1 entered!", ChatLines());
        Do("type ChatCanvas/Chat/Input hello <all>", "frames 2");
        Assert.Contains("[Global]" + SteamFriends.GetPersonaName() + ": hello <noparse><</noparse>all>", ChatLines());
        NoErrors();
    }

    [Fact]
    public void GlobalChatTurnedOffJoinsNoChatLobby()
    {
        PlayerPrefs.SetInt("showGlobalChat", -1);
        StartGame();
        Do("frames 5");
        Assert.Equal("build", SteamMatchmaking.GetLobbyData(ChatManager.chatManager.gameLobbyID, "gm"));
        Assert.DoesNotContain("Creating chat lobby...", ChatLines());
    }
}
