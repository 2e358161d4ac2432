using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Back from the world to the hangar (README: the host's /extractall, or the HUD menu's "Return to Hangar"): the lobby's
// objects end on the way, the hangar's settings reach the player's listeners, and the cargo-haul summary shows the trip's hauls.
public class ReturnToHangarTests : TestWorld
{
    [Fact]
    public void ExtractingShowsTheHaulsBackInTheHangarAndNothingThrows()
    {
        SettingsMenu.SettingsUpdateEvent = null; // statics: the listeners of an earlier test's world, never destroyed, and its Steam session
        NewSteamSession();
        StartGame();
        Do(StartControlsTests.deployed);
        Do("key T", "type ChatCanvas/Chat/Input /extractall", "frames 300");
        Assert.True(QuestManager.qm.cargoHaulMenu.activeInHierarchy);
        Assert.Equal(new[] { "Ship Cost\n", "Ship Refund\n", "Cargo Haul\n" },
            QuestManager.qm.cargoHaulMenu.GetComponentsInChildren<Text>().Where(t => t.name == "Haul(Clone)").Select(t => t.text));
        NoErrors();
    }
}
