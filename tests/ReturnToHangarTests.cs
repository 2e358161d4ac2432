using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Back from the world to the hangar (README: the HUD menu's "Return to Hangar"): the lobby's objects end on the way, the
// hangar's settings reach the player's listeners, and the cargo-haul summary shows what the trip brought.
public class ReturnToHangarTests : TestWorld
{
    [Fact]
    public void ReturnToHangarShowsTheCargoHaulAndNothingThrows()
    {
        SettingsMenu.SettingsUpdateEvent = null; // statics: the listeners of an earlier test's world, never destroyed, and its Steam session
        NewSteamSession();
        StartGame();
        Do(StartControlsTests.deployed);
        Do("key Tab", "click HUD/Menu/ReturnToHangar", "frames 300");
        Assert.True(QuestManager.qm.cargoHaulMenu.activeInHierarchy);
        Assert.Equal("Ship Cost\n", QuestManager.qm.cargoHaulMenu.GetComponentsInChildren<Text>().Single(t => t.name == "Haul(Clone)").text);
        NoErrors();
    }
}
