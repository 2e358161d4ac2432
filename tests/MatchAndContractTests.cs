using System.Linq;
using UnityEngine;
using Xunit;

// The match manager (GMData: alliances, PvP, scoreboard), contracts and spawn regions in the start's world: the lobby's
// example ship deployed, the host's own player ("Airman", captain of team 0) and other players who joined his lobby.
public class MatchAndContractTests : TestWorld
{
    public MatchAndContractTests() => StartGame();

    static playerHP Host => playercontrol.localPC.hpModule;
    static ScoreboardPlayer Row(playerHP p) => p.pc.cmds.scp;

    [Fact]
    public void DamageIsRefusedUnlessBothTeamsAllowPvPAndAKillOfAnUnalliedPlayerScoresAndMarksTheAttack()
    {
        var p = WithPlayers(ExampleShipDeployment, ("a", 1, true), ("b", 2, true), ("c", 3, true));
        var (a, b, c, ai, gm, full) = (p[0], p[1], p[2], AITeamPlayer(), GMData.GMDataScript, p[1].hp); // full: a respawn's health (its bonus wears off on his client)
        a.pc.cmds.RpcSetTeamPVPState(1, false); // a's crew has PvP off (the world's PvP is on for every crew)
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(full, b.hp);
        a.pc.cmds.CmdSendPlayerDamage(-10, b.gameObject); // healing is never refused, but stops at full health
        Assert.Equal(full, b.hp);
        a.pc.cmds.CmdSendPlayerDamage(30, ai.gameObject);
        Assert.Equal(70, ai.hp);
        a.pc.cmds.RpcSetTeamPVPState(1, true);
        a.pc.cmds.RpcSetTeamPVPState(2, false);
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(full, b.hp);
        a.pc.cmds.RpcSetTeamPVPState(2, true);
        a.pc.cmds.CmdSendPlayerDamage(30, b.gameObject);
        Assert.Equal(full - 30, b.hp);
        Assert.Same(a, b.lastDamagedBy);

        a.pc.cmds.CmdAddAlly(c.gameObject, true); c.pc.cmds.CmdAddAlly(a.gameObject, true);
        a.pc.cmds.CmdSendPlayerDamage(full, b.gameObject);
        Assert.True(b.dead);
        Assert.True(gm.teamData[2].attackedByTeams[1]);
        a.pc.cmds.CmdSendPlayerDamage(full, c.gameObject);
        Assert.False(gm.teamData[3].attackedByTeams[1]);
        Assert.Equal("2", Row(a).kills.text);
        NoErrors();
    }

    [Fact]
    public void AllianceNeedsBothSidesAndEndsWhenATeamEmpties()
    {
        var a = WithPlayers(ExampleShipDeployment, ("a", 1, true))[0]; var b = Host; var gm = GMData.GMDataScript;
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
        var p = WithPlayers(ExampleShipDeployment, ("cap3", 3, true), ("crew3", 3, false), ("cap1", 1, true), ("crew1", 1, false), ("crew0", 0, false));
        var (cap3, crew3, cap1, crew1, crew0, gm) = (p[0], p[1], p[2], p[3], p[4], GMData.GMDataScript);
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

    [Fact]
    public void SpawnTakesASpotOfTheRequestedRegionThatSuitsTheCraftOrTheCeilingOverTheFirstCell()
    {
        DeployExampleShip();
        var gm = GMData.GMDataScript;
        var user = Host.pc.cmds;
        user.requestedRedeployRegion = 1; // the Eastern Reach: one spot (the isle's marker), for airships
        Assert.Equal(new Vector3(1400, 120, 200), gm.GetSafeSpawnCell(user, out var ssl, 0, out var cell, true, false, false));
        Assert.Same(user, ssl.user);
        Assert.Equal(new Vector2Int(1, 0), cell);
        Assert.Equal(new Vector3(0, 400, 0), gm.GetSafeSpawnCell(user, out _, 0, out _, false, true, false)); // none there for a watercraft
        user.requestedRedeployRegion = 0; // the Home Isles: its one spot suits every craft
        Assert.Equal(new Vector3(0, 120, 0), gm.GetSafeSpawnCell(user, out _, 0, out _, false, true, false));
        NoErrors();
    }
}

// Contracts taken at the start's fort (the HUD's contract menu, ContractSelector -> Contracts.TakeContract) by the host, captain of
// the example ship; a capacity refusal and a harvest's completion by unloading at the fort are WorldEconomyTests'.
public class ContractTests : TestWorld
{
    readonly playerHP crew;

    public ContractTests()
    {
        StartGame();
        crew = WithPlayers(ExampleShipDeployment, ("crew", 0, false))[0]; // one of the host's crew
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        Random.InitState(0); // the fort's offers: a harvest and a delivery among them
        Do("click HUD/Hud/Fort/Contracts", "frames 2");
    }

    static void Accept(string kind) => UnityEngine.EventSystems.UIHost.Click(Object.FindObjectsOfType<ContractSelector>()
        .First(s => s.transform.Find("contractName").GetComponent<UnityEngine.UI.Text>().text == kind).transform.Find("Accept").gameObject);
    static bool Said(string line) => ChatLines().Contains(line);

    [Fact]
    public void TakingAContractIsRefusedToCrewToFullSlotsAndWithoutAShipNearby()
    {
        var pc = playercontrol.localPC;
        pc.hpModule.isCaptain = false;
        Accept("Harvest");
        Assert.True(Said("Contract Denied: Only the captain can accept contracts."));
        pc.hpModule.isCaptain = true;
        var offer = new Contracts.QuickContract { contractType = (int)Contracts.Contract.ContractType.harvest, seed = 7, providerIndex = -1 };
        for (int s = 0; s < playerInventory.maximumActiveContracts; s++)
            pc.inventory.AddToContract(Contracts.CreateContract(offer, GMData.GMDataScript.teamData[0]), s);
        Accept("Harvest");
        Assert.True(Said("Contract Denied: Maximum of 4 active contracts."));
        pc.inventory.UnlistContract(2);
        var ship = pc.homeShip;
        pc.homeShip = null;
        Accept("Harvest");
        Assert.True(Said("Contract Denied: No ship to complete contract."));
        pc.homeShip = ship;
        ship.transform.position += new Vector3(300, 0, 0); // away from the fort
        Accept("Delivery");
        Assert.True(Said("Contract Denied: No ship nearby to load cargo."));
        Assert.Null(pc.inventory.GetContract(2));
        NoErrors();
    }

    [Fact]
    public void ContractIsTheWholeCrewsAndAbandonedItFailsForAll()
    {
        var cap = playercontrol.localPC;
        Accept("Harvest");
        var c = cap.inventory.GetContract(0);
        Assert.Same(c, crew.pc.inventory.GetContract(0));
        int goal = c.objectives[0].objectiveData.goal;
        crew.pc.cmds.CmdIncreaseContractProgress(0, goal - 1, 0, null); // the crewman's harvest counts for the captain too
        Assert.Equal(goal - 1, c.objectives[0].GetProgress());
        Assert.False(c.objectives[0].completed);

        cap.cmds.CmdAbandonContracts(); // the resupply menu's Abandon Contracts, past its 15 minutes
        Assert.Equal(-1, c.objectives[0].GetProgress());
        Assert.False(c.completed);
        Assert.Null(cap.inventory.GetContract(0));
        Assert.Null(crew.pc.inventory.GetContract(0));
        NoErrors();
    }
}
