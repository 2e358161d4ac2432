using System.Linq;
using UnityEngine;
using Xunit;

// The home isle's outpost (DeployPointRandomizer) as the start builds it: its menu opened from the HUD, investing from the
// stockpile, recruiting at a rank up, the XP a parcel deposited at its cargo dump brings, and the dump's window (hold E).
public class OutpostTests : EngineTest
{
    static DeployPointRandomizer Outpost => Object.FindObjectOfType<DeployPointRandomizer>();

    static void Deployed()
    {
        StartGame();
        DeployExampleShip();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
    }

    [Fact]
    public void InvestingIsRefusedWithoutTheCostThenFillsTheXPAndARankUpRecruitsThePorter()
    {
        Deployed();
        Do("click HUD/Hud/Outpost/Enhancement", "frames 2", "click HUD/Contracts/Deployment/Regions/Tab(Clone)/Accept", "frames 2");
        Assert.Contains("Insufficient resources to invest.", ChatLines());
        Assert.Equal(0, Outpost.GetXP());
        Do("click HUD/Contracts/Deployment/Close");

        QuestManager.qm.AddToStockpile(Enumerable.Repeat(500, CargoParcel.allCargoDatas.acquireableCargoCount).ToArray(), 0);
        Do("click HUD/Hud/Outpost/Enhancement", "frames 2", "click HUD/Contracts/Deployment/Regions/Tab(Clone)/Accept", "frames 2");
        Assert.Equal(1000, Outpost.GetXP());
        Assert.Equal(480, QuestManager.qm.resourceStockpile.resources[0]); // its 20 gold paid
        Assert.Contains(Notifications(), n => n.EndsWith("Outpost XP (1000/1000)"));

        Assert.False(GameObject.Find("Home Isle(Clone)/Outpost/Porter(Clone)"));
        Do("click HUD/Hud/Outpost/Enhancement", "frames 2", "click HUD/Contracts/Deployment/Regions/Tab(Clone)/Accept", "frames 2"); // Recruit Porter
        Assert.True(GameObject.Find("Home Isle(Clone)/Outpost/Porter(Clone)"));
        Assert.False(Outpost.CanInvest()); // rank 2
        NoErrors();
    }

    [Fact]
    public void AParcelDepositedAtTheOutpostsDumpIsBankedAndGivesTheOutpostXP()
    {
        Deployed();
        var pc = playercontrol.localPC;
        CargoParcel.GetParcel(CargoParcel.SpawnParcel(CargoParcel.CargoItem.wood, pc.transform.position)).Activate(pc); // a wood parcel taken (E)
        Do("frames 5");
        GameObject.Find("Home Isle(Clone)/Outpost/CargoDump").GetComponent<Activatable>().ActivateAbortion(pc); // E tapped at the dump
        Assert.Equal(10, Outpost.GetXP()); // a tenth of its 100 gold value
        Assert.Equal(30, QuestManager.qm.resourceStockpile.resources[CargoParcel.CargoItem.wood.CargoToIndex()]);
        Assert.Contains(Notifications(), n => n.EndsWith("Outpost XP (10/1000)"));
        NoErrors();
    }

    [Fact]
    public void HoldingEAtTheDumpOpensItsWindowWhoseRowGivesTheStorehousesParcelAndDepositBanksTheParcelsCarried()
    {
        Deployed();
        var pc = playercontrol.localPC;
        CargoParcel.GetParcel(CargoParcel.SpawnParcel(CargoParcel.CargoItem.wood, pc.transform.position)).Activate(pc); // a wood parcel carried
        Do("frames 3700"); // a minute: the storehouse's wood parcel in the dump
        GameObject.Find("Home Isle(Clone)/Outpost/CargoDump").GetComponent<Activatable>().Activate(pc); // E held 1 s
        Assert.Equal(UI_HUDManager.HudState.cargoDump, UI_HUDManager.HUDCanvas.huds);
        Assert.Equal("1", GameObject.Find("HUD/CargoDump/Contents/CargoRow(Clone)/Amount").GetComponent<TMPro.TextMeshProUGUI>().text);

        Do("click HUD/CargoDump/Contents/CargoRow(Clone)", "frames 5");
        Assert.Equal(2, pc.inventory.inventoryTools.Count(t => t is InventoryCargo));
        Assert.False(GameObject.Find("HUD/CargoDump/Contents/CargoRow(Clone)")); // the dump emptied

        Do("click HUD/CargoDump/Deposit", "frames 5");
        Assert.Equal(60, QuestManager.qm.resourceStockpile.resources[CargoParcel.CargoItem.wood.CargoToIndex()]);
        Assert.DoesNotContain(pc.inventory.inventoryTools, t => t is InventoryCargo);
        Assert.Equal(UI_HUDManager.HudState.menus, UI_HUDManager.HUDCanvas.huds);
        NoErrors();
    }
}
