using System.Linq;
using UnityEngine;
using Xunit;

// The match manager (GMData: alliances, PvP, game-mode rules, scoreboard), contracts and spawn regions,
// with players built as the game's player prefab is.
public class MatchAndContractTests : TestWorld
{
    static ScoreboardPlayer Row(playerHP p) => p.pc.cmds.scp;

    [Fact]
    public void DamageIsRefusedUnlessBothTeamsAllowPvP()
    {
        var gm = Match();
        var a = Player(1, true, "a"); var b = Player(2, true, "b"); var ai = Player(gm.teamData.Length - 1, true, "ai");
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(100, b.hp);
        a.pc.cmds.CmdSendPlayerDamage(-10, b.gameObject); // healing is never refused, but stops at full health
        Assert.Equal(100, b.hp);
        a.pc.cmds.CmdSendPlayerDamage(30, ai.gameObject);
        Assert.Equal(70, ai.hp);
        a.pc.cmds.RpcSetTeamPVPState(1, true);
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(100, b.hp);
        a.pc.cmds.RpcSetTeamPVPState(2, true);
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(70, b.hp);
        Assert.Same(a, b.lastDamagedBy);
    }

    [Fact]
    public void AllianceNeedsBothSidesAndEndsWhenATeamEmpties()
    {
        var gm = Match(); var chat = Chat(1).chatMessages[0];
        var a = Player(1, true, "a"); var b = Player(2, true, "b");
        playercontrol.localPC = b.pc;
        a.pc.cmds.CmdAddAlly(b.gameObject, true);
        Assert.StartsWith("a has added you as an ally.", chat.text);
        Assert.True(gm.IsTeamAlly(1, 2));
        Assert.False(gm.AreTeamsAllied(1, 2));
        b.pc.cmds.CmdAddAlly(a.gameObject, true);
        Assert.True(gm.AreTeamsAllied(2, 1));

        UnityEngine.Object.DestroyImmediate(b.gameObject); // b leaves: team 2 is empty and starts afresh
        Assert.False(gm.IsTeamAlly(1, 2));
        Assert.False(gm.AreTeamsAllied(1, 2));
        Assert.True(gm.AreTeamsAllied(1, 1));
        Assert.False(gm.AreTeamsAllied(1, -1));
    }

    [Fact]
    public void KillOfAnUnalliedPlayerScoresAndMarksTheAttack()
    {
        var gm = Match(); Chat(1);
        var a = Player(1, true, "a"); var b = Player(2, true, "b"); var c = Player(3, true, "c");
        playercontrol.localPC = a.pc;
        foreach (int t in new[] { 1, 2, 3 }) a.pc.cmds.RpcSetTeamPVPState(t, true);
        a.pc.cmds.CmdAddAlly(c.gameObject, true); c.pc.cmds.CmdAddAlly(a.gameObject, true);

        a.pc.cmds.CmdSendPlayerDamage(200, b.gameObject);
        Assert.True(b.dead);
        Assert.True(gm.teamData[2].attackedByTeams[1]);
        a.pc.cmds.CmdSendPlayerDamage(200, c.gameObject);
        Assert.False(gm.teamData[3].attackedByTeams[1]);
        Assert.Equal("2", Row(a).kills.text);
    }

    [Fact]
    public void ScoreboardSumsDamageRepairAndTeamDamage()
    {
        var gm = Match();
        var a = Player(1, true, "a");
        var part = new GameObject("part"); var other = new GameObject("other");
        gm.AddScoreboardEntry(a.gameObject, Row(a), part, 0, 120);
        gm.AddScoreboardEntry(a.gameObject, Row(a), part, 0, 30);
        gm.AddScoreboardEntry(a.gameObject, Row(a), other, 3, 50);
        gm.AddScoreboardEntry(a.gameObject, Row(a), part, 1, -40);
        Assert.Equal("100", Row(a).shipDamage.text);
        Assert.Equal("40", Row(a).shipRepair.text);
        Assert.Equal("0", Row(a).kills.text);
        Assert.Equal(3, Row(a).entries.Count);
        Assert.Equal(2, Row(a).entries.Single(e => e.type == 0).count);
    }

    [Fact]
    public void ScoreboardPutsOwnTeamFirstCaptainsFirstAndMarksAllies()
    {
        Match(); Chat(1);
        var crew3 = Player(3, false, "crew3"); var cap3 = Player(3, true, "cap3");
        var cap2 = Player(2, true, "cap2"); var crew1 = Player(1, false, "crew1"); var cap1 = Player(1, true, "cap1");
        playercontrol.localPC = cap2.pc;
        cap2.pc.cmds.CmdAddAlly(cap3.gameObject, true);
        cap1.pc.cmds.CmdAddAlly(cap2.gameObject, true);
        var content = Row(cap2).transform.parent;
        var order = Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).GetComponent<ScoreboardPlayer>().playerName.text);
        Assert.Equal(new[] { "cap2", "cap1", "crew1", "cap3", "crew3" }, order);
        Assert.True(Row(cap3).transform.Find("allyIndicator").gameObject.activeSelf);
        Assert.False(Row(cap3).transform.Find("reverseAllyIndicator").gameObject.activeSelf);
        Assert.False(Row(cap1).transform.Find("allyIndicator").gameObject.activeSelf);
        Assert.True(Row(cap1).transform.Find("reverseAllyIndicator").gameObject.activeSelf);
        Assert.False(Row(cap1).transform.Find("crewStopper").gameObject.activeSelf);
        Assert.True(Row(crew1).transform.Find("crewStopper").gameObject.activeSelf);
    }

    // The master scene's buildPrefabs: the cargo that contracts reward and ask for.
    static void Cargo()
    {
        var go = new GameObject("buildPrefabs");
        go.SetActive(false);
        var bpf = go.AddComponent<buildPrefabs>();
        var kinds = new[] { CargoParcel.CargoItem.wood, CargoParcel.CargoItem.aetherium, CargoParcel.CargoItem.nitranite };
        Set(bpf, "rewardCargo", kinds);
        Set(bpf, "deliverableCargo", kinds);
        go.SetActive(true);
    }

    static Contracts.QuickContract Offer(Contracts.Contract.ContractType type = Contracts.Contract.ContractType.harvest)
        => new Contracts.QuickContract { contractType = (int)type, seed = 7, providerIndex = -1 };

    [Fact]
    public void TakingAContractIsRefusedToCrewToFullSlotsAndWithoutAFittingShipNearby()
    {
        var gm = Match(); Cargo(); var chat = Chat(1).chatMessages[0];
        var p = Player(1, false, "p");
        playercontrol.localPC = p.pc;
        Assert.False(Contracts.TakeContract(Offer(), p.transform, out _));
        Assert.Equal("Contract Denied: Only the captain can accept contracts.", chat.text);
        p.isCaptain = true;
        for (int s = 0; s < playerInventory.maximumActiveContracts; s++)
            p.pc.inventory.AddToContract(Contracts.CreateContract(Offer(), gm.teamData[1]), s);
        Assert.False(Contracts.TakeContract(Offer(), p.transform, out _));
        Assert.Equal("Contract Denied: Maximum of 4 active contracts.", chat.text);
        p.pc.inventory.UnlistContract(2);
        Assert.False(Contracts.TakeContract(Offer(), p.transform, out var replacement));
        Assert.Equal("Contract Denied: No ship to complete contract.", chat.text);
        Assert.Equal(0, replacement.seed);

        var delivery = Offer(Contracts.Contract.ContractType.delivery); // 32 parcels to load at the fort
        p.pc.homeShip = Ship(p.transform.position + new Vector3(150f, 0f, 0f));
        p.pc.homeShip.sProps.cargoCapacity = 40;
        Assert.False(Contracts.TakeContract(delivery, p.transform, out _));
        Assert.Equal("Contract Denied: No ship nearby to load cargo.", chat.text);
        p.pc.homeShip.transform.position = p.transform.position + new Vector3(50f, 0f, 0f);
        p.pc.homeShip.sProps.loadedCargoCount = 10;
        Assert.False(Contracts.TakeContract(delivery, p.transform, out _));
        Assert.Equal("Contract Denied: Insufficient cargo capacity. Requires 2 additional capacity.", chat.text);
    }

    [Fact]
    public void ObjectiveReachingItsGoalCompletesTheCrewsContract()
    {
        Match(); Cargo();
        var cap = Player(1, true, "cap"); var crew = Player(1, false, "crew");
        cap.pc.cmds.CmdRequestContract(Offer(), null);
        var c = cap.pc.inventory.GetContract(0);
        Assert.Same(c, crew.pc.inventory.GetContract(0));
        int goal = c.objectives[0].objectiveData.goal;
        Assert.Equal(8, goal);
        cap.pc.cmds.CmdIncreaseContractProgress(0, goal - 1, 0, null);
        Assert.False(c.objectives[0].completed);
        Assert.Same(c, cap.pc.inventory.GetContract(0));
        cap.pc.cmds.CmdIncreaseContractProgress(0, 0, 0, null);
        Assert.Equal(goal - 1, c.objectives[0].GetProgress());
        cap.pc.cmds.CmdIncreaseContractProgress(0, 1, 0, null);
        Assert.True(c.objectives[0].completed && c.completed);
        Assert.Null(cap.pc.inventory.GetContract(0));
        Assert.Null(crew.pc.inventory.GetContract(0));
    }

    [Fact]
    public void AbandonedContractFailsForTheWholeCrew()
    {
        Match(); Cargo();
        var cap = Player(1, true, "cap"); var crew = Player(1, false, "crew");
        cap.pc.cmds.CmdRequestContract(Offer(), null);
        var c = cap.pc.inventory.GetContract(0);
        cap.pc.inventory.ServerAbandonContracts();
        Assert.Equal(-1, c.objectives[0].GetProgress());
        Assert.False(c.completed);
        Assert.Null(cap.pc.inventory.GetContract(0));
        Assert.Null(crew.pc.inventory.GetContract(0));
    }

    // The expedition map's cells: a 2 x 2 grid with an island at (1, 1), the rest empty sea.
    static void Map()
    {
        var island = EngineHost.NewPrefab("Isle", typeof(CellData));
        island.GetComponent<CellData>().location = new Vector2Int(1, 1);
        island.GetComponent<CellData>().discoverable = false;
        EngineHost.RegisterResource("Cells/Isle", island);
        var go = new GameObject("CellManager");
        go.SetActive(false);
        var cm = go.AddComponent<CellManager>();
        cm.cellSize = 1024f; cm.mapSize = 2;
        cm.cellsOnMap = new CellData[1]; cm.cellAddresses = new[] { "Cells/Isle" };
        cm.influenceMapDisplayPrefab = EngineHost.NewPrefab("Influence", typeof(InfluenceMapDisplay));
        go.SetActive(true);
    }

    // Spawn points as the map places them; each registers its spots with its region.
    static void SpawnPoint(string region, Vector3 at, bool air, bool water, bool land)
    {
        var go = new GameObject("spawn " + region);
        go.SetActive(false);
        go.transform.position = at;
        var m = go.AddComponent<ExpeditionSpawnPointMarker>();
        m.region = region; m.allowAirships = air; m.allowWatercraft = water; m.allowLandships = land;
        go.SetActive(true);
    }

    [Fact]
    public void SpawnTakesAFreeSpotOfTheRequestedRegionThatSuitsTheCraft()
    {
        var gm = Match(); Map();
        SpawnPoint("plains", new Vector3(300f, 0f, 200f), false, false, true);
        SpawnPoint("plains", new Vector3(-300f, 0f, 200f), false, false, true);
        var a = Player(1, true, "a"); var b = Player(2, true, "b");
        a.pc.cmds.requestedRedeployRegion = b.pc.cmds.requestedRedeployRegion = 0;
        var spots = new[] { new Vector3(300f, 0f, 200f), new Vector3(-300f, 0f, 200f) };
        var first = gm.GetSafeSpawnCell(a.pc.cmds, out var ssl, 1, out var cell, true, false, false); // an airship may start from a land spot
        Assert.Contains(first, spots);
        Assert.Same(a.pc.cmds, ssl.user);
        Assert.Equal(Vector2Int.zero, cell);
        for (int i = 0; i < 8; i++) // a random pick among the free spots: never the one a took
        {
            var second = gm.GetSafeSpawnCell(b.pc.cmds, out var other, 2, out _, false, false, true);
            Assert.Contains(second, spots);
            Assert.NotEqual(first, second);
            other.user = null;
        }
    }
}
