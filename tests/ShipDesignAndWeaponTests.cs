using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The hangar's design rules and the lobby's check of a captain's ship, from the start: parts placed with its commands.
public class DesignRules : EngineTest
{
    const string Lobby = "LobbyCanvas/DMManager/Lobby/";

    // Each part on top of the last (the gaze lands on the top of the stack).
    static void Stack(string part, int count = 1)
    {
        Do("key Tab", "click Canvas/PartMenus/PartsMenu/Depot/Parts/" + part, "key Tab");
        for (int i = 0; i < count; i++) Do("key Mouse0");
    }

    static bool Warned(int i) => garage.garageObj.warnings[i].activeSelf;

    [Fact]
    public void HangarWarnsOfTooMuchLiftAndTooManyHelms()
    {
        StartGame();
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key DownArrow down", "frames 600", "key DownArrow up", "key Mouse0"); // a hull block
        Stack("Balloon"); // 650 lift for 160 mass: over 1.5x
        Assert.True(Warned(1));
        Assert.False(Warned(5));
        Stack("Helm", 4);
        Assert.True(Warned(5)); // more than 3 control stations
        Assert.True(garage.garageObj.CheckForViolations());
        NoErrors();
    }

    // The lobby server checks a captain's ship again (DMTeamManager.SwapShip → AirshipGenerator.IndependentVerification) against
    // the server's rules and the map's; refusals go to the chat. (The start's maps allow landships: no lift rule.)
    [Fact]
    public void LobbyRefusesAShipWithMorePartsThanTheServerAllows()
    {
        StartGame();
        Do("click Canvas/Splash/Multiplayer", "frames 60", "click " + Lobby + "Main/Multiplayer/Host", "frames 60",
           "click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60");
        DMTeamManager.DMTM.serverInfo.maxPartCount = 5; // the host's rule (ServerSettings.txt)
        Do("click " + Lobby + "Captain/UseExampleShip", "frames 120");
        Assert.Contains("Verification Failed: Ship has more than 5 parts.", ChatLines());
        Assert.True(DMTeamManager.DMTM.ExpeditionMenus[2].activeSelf); // still choosing a ship
    }
}
