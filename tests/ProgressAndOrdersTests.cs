using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Challenge = QuestManager.Challenge;

// Research in the start's hangar: a held click spends the stockpile and unlocks parts, saved under persistentDataPath/progress.
public class ResearchTests : EngineTest
{
    const string R = "QuestCanvas/Research/";
    static int Wood => QuestManager.qm.resourceStockpile.resources[CargoParcel.CargoItem.wood.CargoToIndex()];
    static string Status => GameObject.Find(R + "Status").GetComponent<Text>().text;

    // Click the node and hold the mouse button for that many frames.
    static void Hold(string node, int frames) => Do("key Mouse0 down", "click " + R + "Page1/" + node, "frames " + frames, "key Mouse0 up", "frames 1");

    static void AddWood(int amount)
    {
        var haul = new int[QuestManager.qm.resourceStockpile.resources.Length];
        haul[CargoParcel.CargoItem.wood.CargoToIndex()] = amount;
        QuestManager.qm.AddToStockpile(haul, QuestManager.StockpileTypes.itemsGained);
    }

    [Fact]
    public void ResearchHeldTwoSecondsSpendsTheStockpileUnlocksThePartAndIsSavedButIsRefusedWhenTheStockpileIsShort()
    {
        StartGame();
        AddWood(59);
        Do("click Canvas/Splash/Research");
        Hold("MediumAirships", 180); // 2 wood parcels of 30: short by one
        Assert.Equal("Insufficient Resources", Status);
        Assert.False(QuestManager.qm.IsChallengeComplete(Challenge.rsMediumShips));
        Assert.Equal(59, Wood);

        AddWood(41);
        Hold("MediumAirships", 60); // let go early: nothing happens
        Assert.Equal("Ready to Research", Status);
        Hold("MediumAirships", 150);
        Assert.True(QuestManager.qm.IsChallengeComplete(Challenge.rsMediumShips));
        Assert.Equal(40, Wood);
        Hold("MediumAirships", 150); // clicking again shows it done and spends nothing more
        Assert.Equal("Research Complete", Status);
        Assert.Equal(40, Wood);

        Hold("HeavyWeaponry", 150); // free: unlocks the Heavy Cannon
        Do("click " + R + "Back", "click Canvas/Splash/Build", "key Tab");
        Assert.NotNull(GameObject.Find("Canvas/PartMenus/PartsMenu/Depot/Parts/Heavy Cannon"));

        Do("quit");
        EngineHost.Reset();
        StartGame();
        Assert.True(QuestManager.qm.IsChallengeComplete(Challenge.rsMediumShips) && QuestManager.qm.IsChallengeComplete(Challenge.rsHeavyWp));
        Assert.Equal(40, Wood);
        NoErrors();
    }
}

// Challenges completed in play and the targeting order keep their own wiring for now (QuestManager and the world's HUD and ships as
// TestWorld builds them): the challenge's part (a Magnet Cannon) is not in the start's palette.
public class ProgressAndOrdersTests : TestWorld
{
    const Challenge gate = Challenge.rsMagneticWp;

    // A run of the game: the hangar's part list, palette and stockpile readout, and QuestManager (which loads the saved progress).
    (QuestManager qm, cubeDepot depot, Text stockpile) Start()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        InputRelay().FindAction("leftClick").Bind(KeyCode.Mouse0); // research is a held click
        var g = Garage(Part(0, "Plank"), Part(1, "Magnet Cannon", cp => cp.unlocksWithChallenge = gate));
        var stockpile = Label("Stockpile", g.transform);
        Set(g, "playerStockpileText", stockpile);
        g.gameObject.SetActive(true);
        var qm = Quests();
        qm.challengeDatum[(int)gate].name = "Magnetic Weapons";
        EngineHost.RunFrame();
        return (qm, g.cd, stockpile);
    }

    // A new run on the same data folder.
    static void Restart() => EngineHost.Reset();

    [Fact]
    public void ChallengeCompletedInPlayUnlocksItsPartsAndIsSavedAtQuit()
    {
        var (qm, depot, _) = Start();
        qm.challengeDatum[(int)gate].notifyOfProgress = true;
        var popups = new List<string>();
        NotificationCenter.createNotification = (n, _) => popups.Add(n.text);
        var gm = new GameObject("GMData").AddComponent<GMData>(); // sandbox: challenges stand still
        qm.AdvanceChallenge(gate);
        Assert.False(qm.IsChallengeComplete(gate));
        gm.GameMode = GameModesData.GameModes.expedition;
        qm.AdvanceChallenge(gate);
        Assert.True(qm.IsChallengeComplete(gate));
        Assert.Equal(new[] { "Completed: Magnetic Weapons" }, popups);
        NotificationCenter.createNotification = null;

        Application.Quit();
        Restart();
        (qm, depot, _) = Start(); // back in the hangar: the palette offers the part
        Assert.True(qm.IsChallengeComplete(gate));
        Assert.Equal(new[] { "Plank", "Magnet Cannon" }, Palette(depot));
    }

    // ---- the targeting order: the HUD's orders menu → playerHP → the ship the player last piloted (a crew order to the AI gunner is CrewOrdersAndMonsterTests') ----

    // A host with the local player who last piloted an airship spawned by the server.
    static shipManager CaptainsShip()
    {
        var pc = HostWorld(-1); // on no team yet
        var ship = Ship(Vector3.zero, team: 1);
        pc.hpModule.lastPilotedShip = ship;
        return ship;
    }

    [Fact]
    public void TargetingChosenInTheOrdersMenuDecidesWhichShipsTheGunnersMayEngage()
    {
        var hm = Hud(); var chat = Chat(1).chatMessages[0];
        var ship = CaptainsShip();
        var enemy = Ship(Vector3.zero, team: 2);
        var teams = GMData.GMDataScript.teamData;
        teams[1].pvp = teams[2].pvp = true;
        EngineHost.RunFrame();
        Assert.False(ship.VerifyTarget(enemy)); // defensive (the default): only ships that attacked this crew
        teams[1].attackedByTeams[2] = true;
        Assert.True(ship.VerifyTarget(enemy));
        teams[1].attackedByTeams[2] = false;

        hm.ShowOrdersMenu(ship);
        hm.SetTargettingAggression((int)shipManager.TargetingAggression.aggressive);
        Assert.Equal("Only target unallied ships", hm.transform.Find("Menu2/CrewOrders/Tooltip").GetComponent<Text>().text);
        hm.IssueOrders();
        Assert.True(ship.VerifyTarget(enemy));
        hm.ShowOrdersMenu(ship);
        hm.SetTargettingAggression((int)shipManager.TargetingAggression.aggressive);
        hm.IssueOrders();
        Assert.Equal("Order already set.", chat.text);
        GMData.GMDataScript.teamData[1].AddAlly(2); // allies are never targets
        Assert.False(ship.VerifyTarget(enemy));
    }
}

