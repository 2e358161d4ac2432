using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The hangar's settings, palette and chat mute list and the lobby's server settings, from the start: its scenes and its commands.
public class HangarAndLobbyTests : TestWorld
{
    public HangarAndLobbyTests() { StartGame(); }

    // A new run of the game on the same data folder: PlayerPrefs saved at quit, a fresh world.
    void Restart()
    {
        Do("quit");
        EngineHost.Reset();
        CatchErrors();
        StartGame();
    }

    static T At<T>(string path) where T : Component => GameObject.Find(path).GetComponent<T>();

    [Fact]
    public void SettingsChosenInTheMenuAreShownAgainNextRun()
    {
        Do("click Canvas/Splash/Settings");
        Assert.False(At<Toggle>("Canvas/Settings/InvertLook").isOn);
        Do("click Canvas/Settings/InvertLook", "type Canvas/Settings/WaterQuality Low", "type Canvas/Settings/Difficulty Hard", "click Canvas/AreYouSurePopup(Clone)/Yes");
        At<Slider>("Canvas/Settings/Sensitivity").value = 15f;
        Restart();

        Do("click Canvas/Splash/Settings");
        Assert.True(At<Toggle>("Canvas/Settings/InvertLook").isOn);
        Assert.Equal(15f, At<Slider>("Canvas/Settings/Sensitivity").value);
        Assert.Equal(0, At<Dropdown>("Canvas/Settings/WaterQuality").value); // the lowest, not taken for unset
        Do("click Canvas/Settings/Back", "click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key UpArrow down", "frames 600", "key UpArrow up",
            "key Tab", "click " + Palette + "/Teleporter", "key Tab", "key Mouse0", "frames 1"); // looking down (inverted)
        Assert.Equal("240", At<Text>("Canvas/BuildHUD/Cost0/Value").text); // a lone teleporter's 120 wood, doubled on Hard
        NoErrors();
    }

    const string Browser = "LobbyCanvas/DMManager/Lobby/ServerBrowser/";

    [Fact]
    public void ServerNameAndModeChosenInTheBrowserAreLoadedNextRunAndKeepItsBansAndAdmins()
    {
        string file = Path.Combine(Application.persistentDataPath, "ServerSettings.txt");
        var old = new ServerInfo { name = "Old", maxMass = 30000, steamBans = new ulong[] { 42 } };
        old.admins.Add("127.0.0.5");
        File.WriteAllText(file, JsonUtility.ToJson(old, true));
        Do("click Canvas/Splash/Multiplayer", "frames 60");
        Assert.Equal("Old", At<InputField>(Browser + "ServerName").text);
        At<Dropdown>(Browser + "ServerMode").value = 1;
        Do("type " + Browser + "ServerName Sky Pirates");
        Restart();

        Do("click Canvas/Splash/Multiplayer", "frames 60");
        Assert.Equal("Sky Pirates", At<InputField>(Browser + "ServerName").text);
        Assert.Equal(1, At<Dropdown>(Browser + "ServerMode").value);
        var saved = JsonUtility.FromJson<ServerInfo>(File.ReadAllText(file));
        Assert.Equal(30000, saved.maxMass);
        Assert.Equal(new ulong[] { 42 }, saved.steamBans);
        Assert.Equal(new[] { "127.0.0.5" }, saved.admins);
        NoErrors();
    }

    // A line from a player who joined the host's lobby (his lobbyPlayerManager's chat command).
    static void Say(string alias, ulong steamID, string text)
    {
        var (_, p) = Join(alias, steamID);
        p.CmdSendChatMessage(text, p.gameObject);
    }

    [Fact]
    public void MutedPlayersStayMutedNextRunUntilUnmutedInTheChat()
    {
        ChatManager.chatManager.AddMutedUser(42, "Bob"); // the scoreboard's mute
        ChatManager.chatManager.AddMutedUser(43, "Bobby");
        Restart();
        Do("type ChatCanvas/Chat/Input /unmute bobby");
        Restart();
        Do("click Canvas/Splash/Multiplayer", "frames 60", "click LobbyCanvas/DMManager/Lobby/Main/Multiplayer/Host", "frames 60");
        Say("Bobby", 43, "back");
        Say("Bob", 42, "spam");
        Assert.Contains("Bobby: back", ChatLines());
        Assert.DoesNotContain("Bob: spam", ChatLines());
        NoErrors();
    }

    const string Palette = "Canvas/PartMenus/PartsMenu/Depot/Parts";
    static string[] Shown() => GameObject.Find(Palette).GetComponentsInChildren<UICustomButton>().Select(b => b.text1.text).ToArray();

    [Fact]
    public void PaletteShowsEachPlaceablePartAndTheSearchNarrowsIt()
    {
        Do("click Canvas/Splash/Build", "key Tab");
        Assert.Contains("Hull Block", Shown());
        Assert.Contains("Teleporter", Shown()); // forts only, but shown outside forts
        Assert.DoesNotContain("Heavy Cannon", Shown()); // not researched yet
        Assert.DoesNotContain("Tornado", Shown()); // the world's own, hidden from selection
        Do("type Canvas/PartMenus/PartsMenu/Depot/Search BALLOON");
        Assert.Equal(new[] { "Balloon" }, Shown());
        NoErrors();
    }

    // garage.updateAnalytics counts the first fort-only part, redraws the palette, and only then sets isFort.
    [Fact]
    public void FirstFortOnlyPartTurnsThePaletteToFortParts()
    {
        Parts.Prefabs[Parts.Cannon].GetComponent<cubeProps>().allowedOnForts = false; // a part no fort may carry
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key DownArrow down", "frames 600", "key DownArrow up", "key Tab");
        Assert.Contains("Cannon", Shown());
        Do("click " + Palette + "/Teleporter", "key Tab", "key Mouse0", "key Tab");
        Assert.DoesNotContain("Cannon", Shown());
        Assert.Contains("Teleporter", Shown());
        NoErrors();
    }
}
