using System.Linq;
using UnityEngine;
using Xunit;

// The start's fort on the home isle, its captain ("Airman", the lobby's example ship) on hard: a delivery and a reroll it cannot
// pay for are refused. Taking a harvest, its delivery, the level it raises and the resupply are WorldEconomyTests'.
public class FortressTests : EngineTest
{
    static int Gold => QuestManager.qm.resourceStockpile.resources[0];
    static bool Said(string line) => ChatLines().Contains(line);
    static ContractWorldDisplay Board(string name) => GameObject.Find("Home Isle(Clone)/Fort/" + name).GetComponent<ContractWorldDisplay>();

    [Fact]
    public void FortRefusesDeliveriesAndRerollsItCannotBeChargedFor()
    {
        PlayerPrefs.SetInt("difficulty", 2); // a captain on hard pays for deliveries
        StartGame();
        QuestManager.qm.ForceAdvanceChallenge(QuestManager.Challenge.harborFortressReputation, 1000, false); // earned before: level 1: the delivery board is open
        QuestManager.qm.AddToStockpile(new[] { 15 }, QuestManager.StockpileTypes.itemsGained); // less than a delivery's 20 or a reroll's 25
        DeployExampleShip();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        var pc = playercontrol.localPC;
        Board("DeliveryBoard").Activate(pc); // E at the board
        Assert.True(Said("Contract Denied: Insufficient gold to purchase."));
        Assert.Null(pc.inventory.GetContract(0));

        var offer = Board("HarvestBoard").contractData;
        Do("click HUD/Hud/Fort/Refresh");
        Assert.True(Said("Contract Refresh Denied: Insufficient gold to purchase."));
        Assert.Equal(offer.seed, Board("HarvestBoard").contractData.seed);
        QuestManager.qm.AddToStockpile(new[] { 10 }, QuestManager.StockpileTypes.itemsGained);
        GameObject.Find("Home Isle(Clone)/Fort/Refresh").GetComponent<Activatable>().Activate(pc);
        Assert.Equal(0, Gold);
        Assert.NotEqual(offer.seed, Board("HarvestBoard").contractData.seed);
        NoErrors();
    }
}
