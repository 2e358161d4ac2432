using System.Linq;
using Xunit;
using Cargo = CargoParcel.CargoItem;

// The expedition economy's stockpile in the start's lobby: a ship costing more wood than a starter ship's free 200 is refused until
// the stockpile holds the rest (its charge at spawn and an extraction's banked cargo are WorldEconomyTests').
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
}
