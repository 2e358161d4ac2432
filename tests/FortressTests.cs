using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// An expedition fort (Fortress on the home isle with its ContractProvider, contract boards, delivery point and level
// board), the captain at it: a delivery and a reroll it cannot pay for are refused. The start's fort has no reroll button;
// taking a harvest, its delivery, the level it raises and the resupply from the start's fort are WorldEconomyTests'.
public class FortressTests : TestWorld
{
    const QuestManager.Challenge Rep = QuestManager.Challenge.harborFortressReputation;
    static int Gold => QuestManager.qm.resourceStockpile.resources[0];

    static Text Text(GameObject parent, string name) => Child(parent, name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();

    // A contract board (ContractWorldDisplay) with its five lines of text.
    static ContractWorldDisplay NewBoard(GameObject fort, string name)
    {
        var go = Child(fort, name, typeof(ContractWorldDisplay));
        var cwd = go.GetComponent<ContractWorldDisplay>();
        cwd.texts = Enumerable.Range(0, 5).Select(i => Text(go, "line" + i)).ToArray();
        return cwd;
    }

    // The fort's pieces on the island prefab: a harvest board from level 0, a delivery board from level 1; cargo extraction
    // from level 1 (70 %), 2 (80 %), 3 (90 %), 4 (100 %); the ship's extraction at 5; no further benefits.
    static void BuildFort(GameObject island)
    {
        var go = Child(island, "Fort", typeof(ContractProvider), typeof(Fortress));
        var f = go.GetComponent<Fortress>();
        f.benefitUnlocksAtLevel = new[] { 1, 2, 3, 4, 0, 99, 99, 99, 1, 99, 5 }.Concat(Enumerable.Repeat(99, 13)).ToArray();
        f.reputationChallenge = Rep;
        var point = Child(island, "DeliveryPoint", typeof(CFDeliveryPoint));
        point.transform.localPosition = new Vector3(40, 0, 0);
        f.deliveryPoints = new[] { point.GetComponent<CFDeliveryPoint>() };
        go.GetComponent<ContractProvider>().deliveryPoint = f.deliveryPoints[0]; // where its harvests are handed in
        var activator = Child(go, "ExtractCargo");
        activator.SetActive(false);
        foreach (var (field, value) in new (string, object)[] {
            ("provider", go.GetComponent<ContractProvider>()), ("challengesRequiringLevel", new QuestManager.Challenge[0]),
            ("harvestContractDisplays", new[] { NewBoard(go, "Harvest") }), ("harvestContractDifficulties", new[] { 0 }), ("harvestContractLevelsUnlocked", new[] { 0 }),
            ("deliveryContractDisplays", new[] { NewBoard(go, "Delivery") }), ("deliveryContractDifficulties", new[] { 0 }), ("deliveryContractLevelsUnlocked", new[] { 1 }),
            ("huntContractDisplays", new ContractWorldDisplay[0]),
            ("levelText", Text(go, "Level")), ("reputationText", Text(go, "Reputation")), ("levelUpProgress", Child(go, "Progress", typeof(RectTransform)).GetComponent<RectTransform>()),
            ("levelUpBenefitsText", Text(go, "Benefits")), ("cargoExtractionActivator", activator), ("cargoExtractionEfficiencyText", Text(activator, "Efficiency")) })
            Set(f, field, value);
    }

    // An expedition host (meta progress with the fort's saved reputation and the gold in the stockpile, HUD, chat, the world
    // map with the fort on the home isle), the local player captain of team 1 (shares from the lobby) with a ship at the fort.
    (Fortress, playerHP) World(int gold, int reputation = 0)
    {
        NewSteamSession();
        var bpfGo = new GameObject("buildPrefabs");
        bpfGo.SetActive(false);
        var bpf = bpfGo.AddComponent<buildPrefabs>();
        bpf.prefabs = new GameObject[0];
        Set(bpf, "resourceStockpileCaps", Enumerable.Repeat(99999, CargoParcel.allCargoDatas.cargoDatas.Length).ToArray());
        var cargo = new[] { CargoParcel.CargoItem.wood, CargoParcel.CargoItem.aetherium, CargoParcel.CargoItem.nitranite };
        Set(bpf, "rewardCargo", cargo);
        Set(bpf, "deliverableCargo", cargo);
        bpfGo.SetActive(true);
        new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
        InputRelay();
        Chat(1);
        var qm = Quests();
        qm.AddToStockpile(new[] { gold }, QuestManager.StockpileTypes.itemsGained);
        qm.AdvanceChallenge(Rep, reputation);
        var popup = new GameObject("HarvestPopup"); // the explanation shown when a captain takes a first harvest contract
        popup.SetActive(false);
        var hud = Hud();
        Set(hud, "harvestPopup", popup);
        hud.resourceInfoWindows = CargoParcel.allCargoDatas.cargoDatas.Select(d => new GameObject("Info")).ToArray(); // a resource's help window
        var gm = Match();
        gm.GameMode = GameModesData.GameModes.expedition;
        gm.waterBase = new GameObject("Water").AddComponent<UnityStandardAssets.Water.WaterBase>();
        var net = new GameObject("ServerCommands"); // the world's commands object (commands.cmds: world-wide Rpcs)
        net.tag = "network";
        UnityEngine.Networking.NetworkServer.Spawn(net.AddComponent<commands>().gameObject);
        EngineHost.RunFrame();
        var pc = LocalPlayer(); // the local player as far as the fort reads it: captain of team 1, inventory, commands
        var cap = pc.hpModule;
        pc.inventory = pc.gameObject.AddComponent<playerInventory>();
        cap.pc = pc; cap.isCaptain = true; cap.alias = "cap";
        cap.SetTeam(1, 0);
        gm.teamData[1].AddPlayerToTeam(cap);
        pc.cmds = new GameObject("player commands").AddComponent<commands>();
        pc.cmds.onlyThisUser = new GameObject("solo").AddComponent<commands>();
        pc.cmds.pc = pc.cmds.onlyThisUser.pc = pc;
        UnityEngine.Networking.NetworkServer.Spawn(pc.cmds.gameObject);
        UnityEngine.Networking.NetworkServer.Spawn(pc.cmds.onlyThisUser.gameObject);
        var lobby = new GameObject("lobby player");
        lobby.SetActive(false);
        pc.cmds.lpm = lobby.AddComponent<lobbyPlayerManager>();
        pc.cmds.lpm.captainShares = 2; pc.cmds.lpm.crewShares = 1;
        playercontrol.localPC = pc;
        var cells = WorldMap(Vector2Int.zero, island =>
        {
            island.GetComponent<CellData>().lc = island.AddComponent<LayerCake>(); // the isle's scenery, brought up by the player's distance
            island.GetComponent<CellData>().contractDestinations = new[] { Vector2Int.zero }; // deliveries go to its own delivery point, the map's only one
            BuildFort(island);
            island.GetComponent<LayerCake>().GetTrees();
        });
        pc.camCon.pc = pc;
        cells.SetPlayer(pc.cam.transform); // as playercontrol.Start does for the local player: the cells around it come up
        cap.pc.homeShip = Ship(new Vector3(60, 20, 0), 3, team: 1);
        EngineHost.RunFrame(); // the fort starts: its level from the reputation, its boards rolled
        NoErrors();
        return (Object.FindObjectOfType<Fortress>(), cap);
    }

    static ContractWorldDisplay Board(Fortress f, string name) => f.transform.Find(name).GetComponent<ContractWorldDisplay>();
    static string Last() => ChatManager.chatManager.chatMessages[0].text;

    [Fact]
    public void FortRefusesDeliveriesAndRerollsItCannotBeChargedFor()
    {
        PlayerPrefs.SetInt("difficulty", 2); // a captain on hard pays for deliveries
        var (fort, cap) = World(gold: 15, reputation: 1000); // level 1: the delivery board is open; 15 gold is less than its 20 or a reroll's 25
        var delivery = Board(fort, "Delivery");
        fort.TakeContract(delivery);
        Assert.Equal("Contract Denied: Insufficient gold to purchase.", Last());
        Assert.Null(cap.pc.inventory.GetContract(0));

        var offer = Board(fort, "Harvest").contractData;
        fort.TryPayToRerollContracts();
        Assert.Equal("Contract Refresh Denied: Insufficient gold to purchase.", Last());
        Assert.Equal(offer.seed, Board(fort, "Harvest").contractData.seed);
        QuestManager.qm.AddToStockpile(new[] { 10 }, QuestManager.StockpileTypes.itemsGained);
        fort.TryPayToRerollContracts();
        Assert.Equal(0, Gold);
        Assert.NotEqual(offer.seed, Board(fort, "Harvest").contractData.seed);
        NoErrors();
    }
}
