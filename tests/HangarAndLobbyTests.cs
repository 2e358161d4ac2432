using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// Menus, lobby and hangar jobs through the game's own classes, wired as their scenes would be.
public class HangarAndLobbyTests : TestWorld
{
    static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    static GameObject Inactive(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.SetActive(false);
        return go;
    }

    void NewWorld()
    {
        CatchErrors();
        SettingsMenu.SettingsUpdateEvent = null; // focus subscribes in Awake; the old world's objects are gone
        new GameObject("EventSystem", typeof(EventSystem));
    }

    // A new run of the game on the same data folder: PlayerPrefs saved at quit, a fresh world.
    void Restart()
    {
        Application.Quit();
        EngineHost.Reset();
        NewWorld();
    }

    public HangarAndLobbyTests() { NewWorld(); }

    // ---- issue 4: the settings menu keeps the player's choices across runs ----
    static SettingsMenu OpenSettings()
    {
        GameObject panel = Inactive("Settings");
        var sm = panel.AddComponent<SettingsMenu>();
        sm.invertToggle = Child<Toggle>(panel, "InvertLook");
        sm.invertToggle.onValueChanged.AddListener(sm.SetInv);
        sm.sensitivitySlider = Child<Slider>(panel, "Sensitivity");
        sm.sensitivitySlider.maxValue = 20f;
        sm.sensitivitySlider.onValueChanged.AddListener(sm.AdjustSensitivity);
        sm.waterQualityDropdown = Child<Dropdown>(panel, "WaterQuality");
        sm.waterQualityDropdown.options.AddRange(new[] { "Low", "Medium", "High", "Ultra" }.Select(s => new Dropdown.OptionData(s)));
        sm.waterQualityDropdown.onValueChanged.AddListener(sm.SetWaterQuality);
        Set(sm, "applyDefaultsOnStartUp", true);
        panel.SetActive(true);
        EngineHost.RunFrame();
        return sm;
    }

    [Fact]
    public void SettingsChosenInTheMenuAreShownAgainNextRun()
    {
        SettingsMenu sm = OpenSettings();
        Assert.False(sm.invertToggle.isOn);
        Assert.Equal(10f, sm.sensitivitySlider.value);
        Assert.Equal(3, sm.waterQualityDropdown.value);

        UIHost.Click(sm.invertToggle.gameObject);
        sm.sensitivitySlider.value = 15f;
        sm.waterQualityDropdown.value = 1;
        Restart();

        sm = OpenSettings();
        Assert.True(sm.invertToggle.isOn);
        Assert.Equal(15f, sm.sensitivitySlider.value);
        Assert.Equal(1, sm.waterQualityDropdown.value);
        Assert.Empty(errors);
    }

    [Fact]
    public void LowestWaterQualityIsNotTakenForUnset()
    {
        OpenSettings().waterQualityDropdown.value = 0;
        Restart();
        Assert.Equal(0, OpenSettings().waterQualityDropdown.value);
        Assert.Empty(errors);
    }

    // ---- issue 10: the dedicated server's settings (ServerSettings.txt) as the server browser keeps them ----
    string SettingsFile => Path.Combine(Application.persistentDataPath, "ServerSettings.txt");

    static ServerBrowserUI OpenServerBrowser()
    {
        new GameObject("ServerBrowser").AddComponent<ServerBrowser>();
        GameObject panel = Inactive("ServerBrowserUI");
        var ui = panel.AddComponent<ServerBrowserUI>();
        var nameField = Child<InputField>(panel, "ServerName");
        nameField.onEndEdit.AddListener(ui.SetServerName);
        var modes = Child<Dropdown>(panel, "GameMode");
        modes.options.AddRange(new[] { "Siege", "Deathmatch", "Expedition" }.Select(s => new Dropdown.OptionData(s)));
        modes.onValueChanged.AddListener(ui.UpdateServerGameMode);
        var publicHost = Child<Toggle>(panel, "PublicHost");
        publicHost.onValueChanged.AddListener(ui.TogglePublicHost);
        Set(ui, "serverNameField", nameField);
        Set(ui, "gameModeSelector", modes);
        Set(ui, "publicHostToggle", publicHost);
        panel.SetActive(true);
        EngineHost.RunFrame();
        return ui;
    }

    static InputField NameField(ServerBrowserUI ui) => ui.GetComponentsInChildren<InputField>().Single();
    static Dropdown ModeField(ServerBrowserUI ui) => ui.GetComponentsInChildren<Dropdown>().Single();

    [Fact]
    public void ServerNameAndModeChosenInTheBrowserAreLoadedNextRun()
    {
        ServerBrowserUI ui = OpenServerBrowser();
        Assert.Equal("New Airmen Server", NameField(ui).text);

        ModeField(ui).value = 2;
        UIHost.Type(NameField(ui).gameObject, "Sky Pirates");
        Restart();

        ui = OpenServerBrowser();
        Assert.Equal("Sky Pirates", NameField(ui).text);
        Assert.Equal(2, ModeField(ui).value);
        Assert.Equal("Sky Pirates", ServerBrowser.sb.myServName);
        Assert.Empty(errors);
    }

    [Fact]
    public void RenamingTheServerKeepsItsBansAndAdmins()
    {
        var admin = new ServerInfo { name = "Old", maxMass = 30000, steamBans = new ulong[] { 42 } };
        admin.admins.Add("127.0.0.5");
        File.WriteAllText(SettingsFile, JsonUtility.ToJson(admin, true));

        UIHost.Type(NameField(OpenServerBrowser()).gameObject, "New");

        ServerInfo saved = JsonUtility.FromJson<ServerInfo>(File.ReadAllText(SettingsFile));
        Assert.Equal("New", saved.name);
        Assert.Equal(30000, saved.maxMass);
        Assert.Equal(new ulong[] { 42 }, saved.steamBans);
        Assert.Equal(new[] { "127.0.0.5" }, saved.admins);
        Assert.Empty(errors);
    }

    // ---- issue 10: the chat mute list (ListSerializer/PlayerList) kept across runs ----
    static ChatManager OpenChat()
    {
        InputRelay();
        GameObject audio = Inactive("UIAudio");
        audio.AddComponent<UIAudiomanager>().mouseover = audio.AddComponent<AudioSource>();
        audio.SetActive(true);

        var cm = Chat(6);
        EngineHost.RunFrame();
        return cm;
    }

    static GameObject LobbyPlayer(string alias, ulong steamID)
    {
        GameObject p = Inactive(alias);
        var pm = p.AddComponent<lobbyPlayerManager>();
        pm.alias = alias;
        pm.steamID = steamID;
        return p;
    }

    static bool Shows(ChatManager cm, string line) => cm.chatMessages.Any(t => t.text == line);

    [Fact]
    public void MutedPlayerStaysMutedNextRunAndOthersAreHeard()
    {
        ChatManager cm = OpenChat();
        cm.AddMutedUser(42, "Bob");
        Restart();

        cm = OpenChat();
        cm.AddMessage("spam", LobbyPlayer("Bob", 42));
        cm.AddMessage("hi", LobbyPlayer("Ann", 7));
        Assert.False(Shows(cm, "Bob: spam"));
        Assert.True(Shows(cm, "Ann: hi"));
        Assert.Empty(errors);
    }

    [Fact]
    public void UnmuteTypedInChatIsSavedToo()
    {
        OpenChat().AddMutedUser(42, "Bob");
        Restart();
        ChatManager cm = OpenChat();
        cm.AddMutedUser(43, "Bobby");
        UIHost.Type(cm.ipf.gameObject, "/unmute bobby");
        Restart();

        cm = OpenChat();
        cm.AddMessage("back", LobbyPlayer("Bobby", 43));
        cm.AddMessage("spam", LobbyPlayer("Bob", 42));
        Assert.True(Shows(cm, "Bobby: back"));
        Assert.False(Shows(cm, "Bob: spam"));
        Assert.Empty(errors);
    }

    // ---- issue 10: the hangar's part palette (cubeDepot) over the garage's part list ----
    static cubeDepot OpenHangar(params GameObject[] parts)
    {
        var g = Garage(parts);
        Set(g.cd, "searchBar", Child<TMP_InputField>(g.cd.gameObject, "Search"));
        g.gameObject.SetActive(true);
        EngineHost.RunFrame();
        return g.cd;
    }

    [Fact]
    public void PaletteShowsEachPlaceablePartAndTheSearchNarrowsIt()
    {
        cubeDepot depot = OpenHangar(Part(0, "Cannon"), Part(1, "Balloon"), Part(2, "Hidden", cp => cp.hideFromSelection = true),
            Part(3, "Fort Wall", cp => cp.fortsOnly = true), Part(4, "Cannon (mirrored)", cp => cp.isAlternate = true));
        Assert.Equal(new[] { "Cannon", "Balloon" }, Palette(depot));

        UIHost.Type(depot.GetComponentInChildren<TMP_InputField>().gameObject, "BALL", submit: false);
        Assert.Equal(new[] { "Balloon" }, Palette(depot));
        Assert.Empty(errors);
    }

    // garage.updateAnalytics counts the first fort-only part, redraws the palette, and only then sets isFort.
    [Fact]
    public void FirstFortOnlyPartTurnsThePaletteToFortParts()
    {
        cubeDepot depot = OpenHangar(Part(0, "Cannon", cp => cp.allowedOnForts = false), Part(1, "Fort Wall", cp => cp.fortsOnly = true),
            Part(2, "Plank"));
        Assert.Equal(new[] { "Cannon", "Plank" }, Palette(depot));

        garage.garageObj.fortOnlyParts = 1;
        depot.drawButtons();
        Assert.Equal(new[] { "Fort Wall", "Plank" }, Palette(depot));
        Assert.Empty(errors);
    }
}
