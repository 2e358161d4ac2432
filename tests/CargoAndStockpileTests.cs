using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Cargo = CargoParcel.CargoItem;

// The expedition economy's stockpile in the start's lobby: a ship costing more wood than a starter ship's free 200 is refused until
// the stockpile holds the rest (its charge at spawn and an extraction's banked cargo are WorldEconomyTests'); an extraction refunds
// the ship's parts, its destroyed ones at half their cost, less the free 200.
public class CargoAndStockpileTests : EngineTest
{
    const string Lobby = "LobbyCanvas/DMManager/Lobby/";

    [Fact]
    public void ShipOverTheFreeWoodIsRefusedInTheLobbyUntilTheStockpileHoldsTheRest()
    {
        StartGame();
        Do("click Canvas/Splash/Multiplayer", "frames 60");
        HangarShipWithCargoPad(cannon: true); // 205 wood, saved in the hangar before
        Do("click " + Lobby + "Main/Multiplayer/Host", "frames 120", "click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60",
           "click " + Lobby + "Captain/UseHangarShip", "frames 120");
        Assert.Contains("Missing 5 Wood", ChatLines());
        Assert.Contains("Insufficient resources to build this ship", ChatLines());
        Assert.NotEqual(12, lobbyPlayerManager.localLobbyPM.playerShip.objID.Length);

        var haul = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        haul[Cargo.wood.CargoToIndex()] = 5;
        QuestManager.qm.AddToStockpile(haul, QuestManager.StockpileTypes.itemsGained);
        Do("click " + Lobby + "Captain/UseHangarShip", "frames 120");
        Assert.Equal(12, lobbyPlayerManager.localLobbyPM.playerShip.objID.Length); // the hangar's ship taken
        NoErrors();
    }

    [Fact]
    public void ExtractionRefundsTheShipsDestroyedPartsAtHalfTheirCost()
    {
        StartGame();
        QuestManager.qm.AddToStockpile(new[] { 0, 30 }, QuestManager.StockpileTypes.itemsGained); // a wood parcel banked on an earlier trip
        // The README's ship (225 wood) with capacitors for three hull blocks and a charge cabinet where the helm stands, facing the captain.
        var s = Session().Select(l => l.Replace("Parts/Helm", "Parts/Charge Cabinet")).ToList();
        s.InsertRange(s.IndexOf("key Mouse0", s.IndexOf("key Mouse0") + 1), new[] { "key Tab", "click Canvas/PartMenus/PartsMenu/Depot/Parts/Capacitor", "key Tab" });
        Do(s.Concat(new[] { "click HUD/Respawn/QuickSelectChamber", "frames 400" }).ToArray());
        var cabinet = Object.FindObjectOfType<toolCabinent>().GetComponent<shipPart>();
        Do("key E", "frames 60", "key Mouse0", "frames 2200"); // a charge planted on the cabinet blows it off; 30 s later the ship may extract
        Assert.False(cabinet.alive);
        Do("click HUD/Hud/Fort/Resupply", "frames 2", "click HUD/Contracts/Deployment/extractionButton", "frames 600");
        Assert.Equal(30 - 25 + 20, QuestManager.qm.resourceStockpile.resources[Cargo.wood.CargoToIndex()]); // charged 25, refunded 215 + 10 / 2 - 200
        Assert.Contains("Ship Refund\n+20\n", Object.FindObjectsOfType<Text>().Select(t => t.text)); // the haul screen back in the hangar
        NoErrors();
    }
}
