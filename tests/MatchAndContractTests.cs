using System.Linq;
using UnityEngine;
using Xunit;

// The match manager (GMData: alliances, PvP, scoreboard), contracts and spawn regions in the start's world: the lobby's
// example ship deployed, the host's own player ("Airman", captain of team 0) and other players from the start's player prefab.
public class MatchAndContractTests : TestWorld
{
    public MatchAndContractTests()
    {
        StartGame();
        DeployExampleShip();
    }

    static playerHP Host => playercontrol.localPC.hpModule;
    static ScoreboardPlayer Row(playerHP p) => p.pc.cmds.scp;

    [Fact]
    public void DamageIsRefusedUnlessBothTeamsAllowPvPAndAKillOfAnUnalliedPlayerScoresAndMarksTheAttack()
    {
        var gm = GMData.GMDataScript;
        var a = RemotePlayer(1, true, "a"); var b = RemotePlayer(2, true, "b"); var c = RemotePlayer(3, true, "c"); var ai = RemotePlayer(gm.teamData.Length - 1, true, "ai");
        a.pc.cmds.RpcSetTeamPVPState(1, false); // a's crew has PvP off (the world's PvP is on for every crew)
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(100, b.hp);
        a.pc.cmds.CmdSendPlayerDamage(-10, b.gameObject); // healing is never refused, but stops at full health
        Assert.Equal(100, b.hp);
        a.pc.cmds.CmdSendPlayerDamage(30, ai.gameObject);
        Assert.Equal(70, ai.hp);
        a.pc.cmds.RpcSetTeamPVPState(1, true);
        a.pc.cmds.RpcSetTeamPVPState(2, false);
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(100, b.hp);
        a.pc.cmds.RpcSetTeamPVPState(2, true);
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(70, b.hp);
        Assert.Same(a, b.lastDamagedBy);

        a.pc.cmds.CmdAddAlly(c.gameObject, true); c.pc.cmds.CmdAddAlly(a.gameObject, true);
        a.pc.cmds.CmdSendPlayerDamage(200, b.gameObject);
        Assert.True(b.dead);
        Assert.True(gm.teamData[2].attackedByTeams[1]);
        a.pc.cmds.CmdSendPlayerDamage(200, c.gameObject);
        Assert.False(gm.teamData[3].attackedByTeams[1]);
        Assert.Equal("2", Row(a).kills.text);
        NoErrors();
    }

    [Fact]
    public void AllianceNeedsBothSidesAndEndsWhenATeamEmpties()
    {
        var gm = GMData.GMDataScript;
        var a = RemotePlayer(1, true, "a"); var b = Host;
        a.pc.cmds.CmdAddAlly(b.gameObject, true);
        Assert.Contains(ChatLines(), l => l.StartsWith("a has added you as an ally."));
        Assert.True(gm.IsTeamAlly(1, 0));
        Assert.False(gm.AreTeamsAllied(1, 0));
        b.pc.cmds.CmdAddAlly(a.gameObject, true);
        Assert.True(gm.AreTeamsAllied(0, 1));

        Object.DestroyImmediate(a.gameObject); // a leaves: team 1 is empty and starts afresh
        Assert.False(gm.IsTeamAlly(0, 1));
        Assert.False(gm.AreTeamsAllied(0, 1));
        Assert.True(gm.AreTeamsAllied(0, 0));
        Assert.False(gm.AreTeamsAllied(0, -1));
        NoErrors();
    }

    [Fact]
    public void ScoreboardSumsDamageRepairAndPutsOwnTeamFirstCaptainsFirstAndMarksAllies()
    {
        var gm = GMData.GMDataScript;
        var crew3 = RemotePlayer(3, false, "crew3"); var cap3 = RemotePlayer(3, true, "cap3");
        var crew1 = RemotePlayer(1, false, "crew1"); var cap1 = RemotePlayer(1, true, "cap1"); var crew0 = RemotePlayer(0, false, "crew0");
        Host.pc.cmds.CmdAddAlly(cap3.gameObject, true);
        cap1.pc.cmds.CmdAddAlly(Host.gameObject, true);
        var content = Row(Host).transform.parent;
        var order = Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).GetComponent<ScoreboardPlayer>().playerName.text);
        Assert.Equal(new[] { "Airman", "crew0", "cap1", "crew1", "cap3", "crew3" }, order);
        Assert.True(Row(cap3).transform.Find("allyIndicator").gameObject.activeSelf);
        Assert.False(Row(cap3).transform.Find("reverseAllyIndicator").gameObject.activeSelf);
        Assert.False(Row(cap1).transform.Find("allyIndicator").gameObject.activeSelf);
        Assert.True(Row(cap1).transform.Find("reverseAllyIndicator").gameObject.activeSelf);
        Assert.False(Row(cap1).transform.Find("crewStopper").gameObject.activeSelf);
        Assert.True(Row(crew1).transform.Find("crewStopper").gameObject.activeSelf);

        var part = new GameObject("part"); var other = new GameObject("other");
        gm.AddScoreboardEntry(cap1.gameObject, Row(cap1), part, 0, 120);
        gm.AddScoreboardEntry(cap1.gameObject, Row(cap1), part, 0, 30);
        gm.AddScoreboardEntry(cap1.gameObject, Row(cap1), other, 3, 50);
        gm.AddScoreboardEntry(cap1.gameObject, Row(cap1), part, 1, -40);
        Assert.Equal(("100", "40", "0"), (Row(cap1).shipDamage.text, Row(cap1).shipRepair.text, Row(cap1).kills.text));
        Assert.Equal(3, Row(cap1).entries.Count);
        Assert.Equal(2, Row(cap1).entries.Single(e => e.type == 0).count);
        NoErrors();
    }

    // Spawn points as the map places them (the start's map has none in this region); each registers its spots with its region.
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
        var gm = GMData.GMDataScript;
        var spots = new[] { new Vector3(2100f, 0f, 3100f), new Vector3(3100f, 0f, 3100f) }; // in the open sea far from the home isle's ships
        foreach (var at in spots) SpawnPoint("plains", at, false, false, true);
        var a = RemotePlayer(1, true, "a"); var b = RemotePlayer(2, true, "b");
        int region = gm.regionalSpawnLocations.ToList().FindIndex(r => r.regionName == "plains");
        a.pc.cmds.requestedRedeployRegion = b.pc.cmds.requestedRedeployRegion = region;
        var first = gm.GetSafeSpawnCell(a.pc.cmds, out var ssl, 1, out var cell, true, false, false); // an airship may start from a land spot
        Assert.Contains(first, spots);
        Assert.Same(a.pc.cmds, ssl.user);
        Assert.Equal(CellManager.cellManager.GetCellOfPosition(first), cell);
        for (int i = 0; i < 8; i++) // a random pick among the free spots: never the one a took
        {
            var second = gm.GetSafeSpawnCell(b.pc.cmds, out var other, 2, out _, false, false, true);
            Assert.Contains(second, spots);
            Assert.NotEqual(first, second);
            other.user = null;
        }
        NoErrors();
    }
}

// Contracts: the start's world has no contract destinations on its cells nor the HUD's resource windows yet, so these keep
// their own wiring (TestWorld's match on a server and its players) until the world holds them.
public class ContractTests : TestWorld
{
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
}
