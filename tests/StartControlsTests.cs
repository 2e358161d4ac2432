using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The start's commands on the controls a user meets (README): `type` moves a slider or picks a dropdown option by its
// text, `path#n` reaches the n-th of the objects sharing a path, and the chat's channel key.
public class StartControlsTests : TestWorld
{
    static readonly string[] hostLobby = { "click Canvas/Splash/Multiplayer", "frames 60", "click LobbyCanvas/DMManager/Lobby/Main/Multiplayer/Host", "frames 120" };

    // From the hangar to the host's captain in the world, respawned on the ship (the example ship, autosaved on first start).
    internal static readonly string[] deployed = hostLobby.Concat(new[] {
        "click LobbyCanvas/DMManager/Lobby/Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60", "click LobbyCanvas/DMManager/Lobby/Captain/UseHangarShip",
        "frames 120", "click LobbyCanvas/DMManager/Lobby/HostOptions/Launch", "frames 300", "click HUD/reconnectOverlay/SelectSpawn", "frames 5",
        "click HUD/Contracts/Deployment/Regions/Region(Clone)/Deploy", "frames 700", "click HUD/Respawn/QuickSelectChamber", "frames 400" }).ToArray();

    [Fact]
    public void TheFovSliderSetAndAppliedIsThereAfterARestart()
    {
        SettingsMenu.SettingsUpdateEvent = null; // a static: the listeners of an earlier test's world, never destroyed
        StartGame();
        Do("click Canvas/Splash/Settings", "type Canvas/Settings/FieldOfView 75", "click Canvas/Settings/Apply");
        EngineHost.Reset();
        NewSteamSession();
        StartGame();
        Do("click Canvas/Splash/Settings");
        Assert.Equal(75, Object.FindObjectOfType<SettingsMenu>().fovSlider.value);
    }

    [Fact]
    public void TheLobbysFactionDropdownSetsThePlayersFaction()
    {
        StartGame();
        Do(hostLobby);
        Do("type LobbyCanvas/DMManager/Lobby/Faction Scarlet Company");
        Assert.Equal(2UL, lobbyPlayerManager.localLobbyPM.clanID); // the Scarlet Company's id
    }

    [Fact]
    public void TheSwapKeyMovesTheOpenChatToTheNextChannel()
    {
        StartGame();
        Do(hostLobby);
        Do("key T", "key U");
        Assert.Equal("[Global]:", GameObject.Find("Channel").GetComponent<TMPro.TMP_Text>().text);
    }

    [Fact]
    public void TheDuelmastersSecondAndThirdTabsCanBeClicked()
    {
        StartGame();
        Do(deployed);
        Do("click HUD/Hud/Duelmaster", "frames 5", "click HUD/Contracts/Deployment/Regions/Tab(Clone)/Accept#2", "frames 5",
            "click HUD/Contracts/Deployment/Regions/Tab(Clone)/Accept#3", "frames 5");
        var text = Object.FindObjectsOfType<TMPro.TMP_Text>().Single(t => t.name == "deployPointText").text;
        Assert.Contains("Team 1:<size=12>\nNo Captains", text); // the captain joined team 2 (the second tab)
        Assert.Contains("Ready Captains: 1/1", text); // and readied (the third)
    }
}
