using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The world's economy as the start builds it: the home isle's fort opened from the HUD (contracts, reputation, resupply,
// extraction, redeploy), driven with the start's own commands.
public class WorldEconomyTests : EngineTest
{
    // Host with the hangar's ship, launch, deploy, respawn on the ship over the fort and take its helm.
    playercontrol Deployed(bool cannon = false)
    {
        StartGame();
        Launch(cannon);
        return playercontrol.localPC;
    }

    void Launch(bool cannon)
    {
        Do("click Canvas/Splash/Multiplayer", "frames 60");
        HangarShipWithCargoPad(cannon); // as if saved in the hangar before
        Do("click LobbyCanvas/DMManager/Lobby/Main/Multiplayer/Host", "frames 120",
            "click LobbyCanvas/DMManager/Lobby/Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60", "click LobbyCanvas/DMManager/Lobby/Captain/UseHangarShip", "frames 120",
            "click LobbyCanvas/DMManager/Lobby/HostOptions/Launch", "frames 300", "click HUD/reconnectOverlay/SelectSpawn", "frames 5",
            "click HUD/Contracts/Deployment/Regions/Region(Clone)/Deploy", "frames 700", "click HUD/Respawn/QuickSelectChamber", "frames 400", "key E");
    }

    static bool Said(string start) => ChatManager.chatManager.chatMessages.Any(t => t.text.StartsWith(start));
    static int Rep => QuestManager.qm.GetChallengeProgress(QuestManager.Challenge.harborFortressReputation);
    static GameObject Offer(string kind) => Object.FindObjectsOfType<ContractSelector>().First(s => s.transform.Find("contractName").GetComponent<Text>().text == kind).transform.Find("Accept").gameObject;
    static GameObject Region(string name) => Object.FindObjectsOfType<RedeploySelector>().Single(s => s.regionNameText.text == name).button.gameObject;

    [Fact]
    public void HarvestUnloadedAtTheFortPaysTheRewardAndRaisesTheFortALevelAndASecondContractIsRefusedForCapacity()
    {
        var pc = Deployed();
        var ship = pc.homeShip;
        Assert.Equal(32, ship.sProps.cargoCapacity);
        Random.InitState(0); // the fort's offers, rolled when its board first opens: a harvest and a delivery among them
        Do("click HUD/Hud/Fort/Contracts", "frames 2");
        UIHost.Click(Offer("Harvest"));
        Do("click HUD/Objectives/harvestPopup/OK", "frames 2"); // a first harvest's explanation, then back to the board
        var c = pc.inventory.GetContract(0);
        var resource = (CargoParcel.CargoItem)c.objectives[0].objectiveData.resource;
        var pad = ship.sProps.cargoPads[0];
        for (int i = 0; i < c.objectives[0].objectiveData.goal; i++) // the harvested parcels stored on the pad (E at the pad with a parcel)
            pc.cmds.CmdAddCargoToPad(ship.gameObject, pad.sp.partNum, CargoParcel.SpawnParcel(resource, ship.transform.position));
        UIHost.Click(Offer("Delivery"));
        Assert.True(Said("Contract Denied: Insufficient cargo capacity. Requires 8 additional capacity."));
        Assert.Null(pc.inventory.GetContract(1));

        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.harborFortressReputation, 900); // 100 short of the fort's level 1
        EngineHost.RunFrames(900); // the fort's delivery point unloads the ship within 75 m, six parcels every 6 s
        Assert.True(c.completed);
        Assert.Equal(0, pad.GetCargoCount());
        Assert.Equal(c.reward.cost, QuestManager.qm.resourceStockpile.resources[c.reward.resource.CargoToIndex()]);
        Assert.Equal(1100, Rep); // 200 for a rank-0 contract: the fort rises a level, its cargo extraction open
        Assert.Equal("100/1000", GameObject.Find("Home Isle(Clone)/Fort/Reputation").GetComponent<Text>().text);
        Assert.Equal("1", GameObject.Find("Home Isle(Clone)/Fort/Level").GetComponent<Text>().text);
        Assert.NotNull(GameObject.Find("Home Isle(Clone)/Fort/ExtractCargo"));
        NoErrors();
    }

    [Fact]
    public void ResupplyIsRefusedWithoutGoldOrAwayFromTheFortExtractionBanksTheCargoAndTheNextShipIsCharged()
    {
        var pc = Deployed();
        Do("click HUD/Hud/Fort/Resupply", "frames 2", "click HUD/Contracts/Deployment/repairButton");
        Assert.True(Said("Ship Repair Denied: Insufficient gold to purchase."));
        QuestManager.qm.AddToStockpile(new[] { 10 }, QuestManager.StockpileTypes.itemsGained);
        pc.homeShip.transform.position += new Vector3(300, 0, 0);
        Do("click HUD/Contracts/Deployment/toolRefillButton");
        Assert.True(Said("Failed: Homeship is not nearby."));
        pc.homeShip.transform.position -= new Vector3(300, 0, 0);
        Do("click HUD/Contracts/Deployment/scrapRefillButton", "frames 5");
        Assert.Equal(8, QuestManager.qm.resourceStockpile.resources[0]);
        Assert.Contains(Notifications(), t => t.EndsWith(" scrap.")); // "Restored N scrap." on the player's own ship

        var pad = pc.homeShip.sProps.cargoPads[0];
        foreach (var c in new[] { CargoParcel.CargoItem.wood, CargoParcel.CargoItem.wood }) // two wood parcels stored on the pad
            pc.cmds.CmdAddCargoToPad(pc.homeShip.gameObject, pad.sp.partNum, CargoParcel.SpawnParcel(c, pc.homeShip.transform.position));
        Do("click HUD/Contracts/Deployment/extractionButton", "frames 600"); // extracted at the fort: back in the hangar
        Assert.Equal("build", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal(60, Wood); // the cargo banked (a starter ship's parts refund nothing)
        Assert.Contains("Wood", GameObject.Find("QuestCanvas/CargoHaul/Resources").GetComponent<Text>().text);

        Launch(cannon: true); // a ship of 205 wood: the 5 over the free 200 are charged when it spawns
        Assert.Equal(55, Wood);
        NoErrors();
    }

    static int Wood => QuestManager.qm.resourceStockpile.resources[CargoParcel.CargoItem.wood.CargoToIndex()];

    [Fact]
    public void RedeployIsRefusedWithinFiveMinutesThenTakesTheShipToTheSecondRegion()
    {
        var pc = Deployed();
        var first = pc.homeShip;
        Do("click HUD/Hud/Fort/Redeploy", "frames 5");
        UIHost.Click(Region("Eastern Reach"));
        Assert.True(Said("Next redeploy available in: "));
        EngineHost.frameTime = 0.25f;
        EngineHost.RunFrames(1200); // five minutes on
        EngineHost.frameTime = 1 / 60f;
        Do("click HUD/Hud/Fort/Redeploy", "frames 5");
        UIHost.Click(Region("Eastern Reach"));
        EngineHost.RunFrames(900);
        Assert.True(Said("Starting redeploy..."));
        Assert.False(first); // the old ship despawned, a new one built at the Eastern Reach's spot
        Assert.True(pc.homeShip && pc.homeShip != first);
        NoErrors();
    }

    [Fact]
    public void ARedeployFromAnotherCellBuildsTheShipAtTheRegionsSpot()
    {
        var pc = Deployed();
        EngineHost.frameTime = 0.25f;
        EngineHost.RunFrames(1200); // five minutes on
        EngineHost.frameTime = 1 / 60f;
        Do("type ChatCanvas/Chat/Input /tp 1 1", "frames 120", "click HUD/Hud/Fort/Resupply", "frames 5",
            "click HUD/Contracts/Deployment/abandonShipButton", "frames 120", "click HUD/Contracts/Deployment/Close", "click HUD/Hud/Fort/Redeploy", "frames 5");
        UIHost.Click(Region("Home Isles")); // the ship far from the fort, abandoned: redeployed from cell (1,1)
        EngineHost.RunFrames(900);
        var isle = GameObject.Find("Home Isle(Clone)").transform.position;
        Assert.InRange(Vector3.Distance(pc.homeShip.transform.position, isle + new Vector3(0, 120, 0)), 0, 20); // at the isle's spawn spot, not a cell away
        NoErrors();
    }
}
