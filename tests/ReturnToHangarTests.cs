using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Back from the world to the hangar (README: the host's /extractall, or the HUD menu's "Return to Hangar"): the lobby's
// objects end on the way, the hangar's settings reach the player's listeners, the cargo-haul summary shows the trip's hauls
// and the stockpile menu the stockpile they banked.
public class ReturnToHangarTests : TestWorld
{
    [Fact]
    public void ExtractingShowsTheHaulsBackInTheHangarAndNothingThrows()
    {
        StartGame();
        DeployExampleShip();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        Do("key T", "type ChatCanvas/Chat/Input /extractall", "frames 300");
        Assert.True(QuestManager.qm.cargoHaulMenu.activeInHierarchy);
        Assert.Equal(new[] { "Ship Cost\n", "Ship Refund\n", "Cargo Haul\n" },
            QuestManager.qm.cargoHaulMenu.GetComponentsInChildren<Text>().Where(t => t.name == "Haul(Clone)").Select(t => t.text));
        NoErrors();
    }

    [Fact]
    public void BackInTheHangarTheStockpileMenuShowsWhatTheTripBanked()
    {
        StartGame();
        DeployExampleShip();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        var pc = playercontrol.localPC;
        CargoParcel.GetParcel(CargoParcel.SpawnParcel(CargoParcel.CargoItem.wood, pc.transform.position)).Activate(pc); // a wood parcel taken (E)
        Do("frames 5");
        GameObject.Find("Home Isle(Clone)/Outpost/CargoDump").GetComponent<Activatable>().ActivateAbortion(pc); // and deposited at the outpost (E): banked
        Do("key Tab", "click HUD/Menu/ReturnToHangar", "frames 600", "key Tab", "click Canvas/Splash/Stockpile");
        var stockpile = QuestManager.qm.resourceStockpile.resources;
        Assert.Equal(30, stockpile[CargoParcel.CargoItem.wood.CargoToIndex()]);
        Assert.Equal(string.Concat(stockpile.Take(15).Select(r => r + "\n")), GameObject.Find("QuestCanvas/Stockpile/Stockpile").GetComponent<Text>().text);
        NoErrors();
    }
}
