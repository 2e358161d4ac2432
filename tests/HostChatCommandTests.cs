using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The host's chat commands in the world: the host's own lobby player stays his local player through the scene change.
public class HostChatCommandTests : EngineTest
{
    [Fact]
    public void HostSetsTheTimeOfDayInTheWorldAndMutesBySenderName()
    {
        StartGame();
        Deploy();
        Do("type ChatCanvas/Chat/Input /tod 0.25", "type ChatCanvas/Chat/Input /time", "type ChatCanvas/Chat/Input /mute nobody");
        Assert.Contains(Chat(), l => l.StartsWith("450"));
        Assert.Contains("Could not find player by that name.", Chat());
        Do("type ChatCanvas/Chat/Input hello", "type ChatCanvas/Chat/Input /mute airm");
        Assert.Contains("Chat muted player: Airman", Chat());
        Assert.Contains("Airman", File.ReadAllText(Path.Combine(dataFolder, "mutelist.json")));
        NoErrors();
    }

    [Fact]
    public void TheSwapKeyMovesTheOpenChatToTheNextChannel()
    {
        StartGame();
        Do("click Canvas/Splash/Multiplayer", "frames 60", "click LobbyCanvas/DMManager/Lobby/Main/Multiplayer/Host", "frames 120", "key T", "key U");
        Assert.Equal("[Global]:", GameObject.Find("Channel").GetComponent<TMPro.TMP_Text>().text);
    }

    static string[] Chat() => ChatManager.chatManager.chatMessages.Select(t => t.text).ToArray();
}
