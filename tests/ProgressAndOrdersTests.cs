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

// Challenges completed in play and crew orders keep their own wiring for now (QuestManager and the world's HUD and ships as
// TestWorld builds them): the challenge's part (a Magnet Cannon) is not in the start's palette; the orders are not yet driven
// from the start's helm.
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

    // ---- crew orders: the HUD's orders menu → playerHP → the ship the player last piloted → its AI turrets ----

    // A host with the local player who last piloted an airship spawned by the server.
    static shipManager CaptainsShip()
    {
        var pc = HostWorld(-1); // on no team yet
        var ship = Ship(Vector3.zero, team: 1);
        pc.hpModule.lastPilotedShip = ship;
        return ship;
    }

    // The orders menu as the helm opens it (controlStation: crewOrders key down shows it, key up issues the picked order).
    static void Order(UI_HUDManager hm, shipManager ship, shipManager.CrewOrders order)
    {
        hm.ShowOrdersMenu(ship);
        hm.SetCrewOrders((int)order);
        hm.IssueOrders();
        EngineHost.RunFrame();
    }

    [Fact]
    public void CrewOrderFromTheHudReachesTheShipAfterItsCooldown()
    {
        var hm = Hud(); var chat = Chat(1).chatMessages[0];
        var ship = CaptainsShip();
        EngineHost.RunFrames(2);
        Order(hm, ship, shipManager.CrewOrders.targetBalloons);
        Assert.Equal(shipManager.CrewOrders.targetBalloons, ship.crewOrders);
        Assert.Equal("Crew Orders", hm.transform.Find("QuestName").GetComponent<Text>().text);
        Assert.Equal("Target Balloons", hm.transform.Find("QuestReward").GetComponent<Text>().text);

        EngineHost.RunFrames(60);
        Order(hm, ship, shipManager.CrewOrders.targetEngines);
        Assert.Equal("You cannot issue another order for 5.0 seconds.", chat.text);
        Assert.Equal(shipManager.CrewOrders.targetBalloons, ship.crewOrders);
        EngineHost.RunFrames(5 * 60);
        Order(hm, ship, shipManager.CrewOrders.targetBalloons);
        Assert.Equal("Order already set.", chat.text);
        Order(hm, ship, shipManager.CrewOrders.targetEngines);
        Assert.Equal(shipManager.CrewOrders.targetEngines, ship.crewOrders);
        Assert.Equal("Target Engines", hm.transform.Find("QuestReward").GetComponent<Text>().text);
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

    // A part prefab, set up by the caller, added as AirshipGenerator adds it.
    static T AddPart<T>(shipManager ship, ushort partNum, Vector3 at, Action<GameObject> prefabSetup = null) where T : Component
    {
        var prefab = PartPrefab<T>();
        prefabSetup?.Invoke(prefab);
        return AddPart(ship, prefab, partNum, at).GetComponent<T>();
    }

    // An auto-turret whose AI gunner (turretAI, a child of the turret) fires a cannon; only its aim is looked at here.
    static turret AutoTurret(shipManager ship)
    {
        return AddPart<turret>(ship, 0, Vector3.zero, prefab =>
        {
            var t = prefab.GetComponent<turret>();
            t.enabled = false; // its own gunner-seat work is another job
            Set(t, "showPlayerModel", false);
            t.AIRange = 200; t.hAngleMax = 180; t.AIFireMode = 1; // aim only
            var cannon = EngineHost.NewPrefab("cannon");
            cannon.SetActive(false);
            cannon.transform.SetParent(prefab.transform, false);
            t.g1 = cannon.AddComponent<fixedCannon>();
            t.g1.projSpawnPosition = cannon.transform;
            t.g1.pArray = new projectile[0];
            t.ring = cannon;
            var ai = EngineHost.NewPrefab("AI", typeof(turretAI));
            ai.transform.SetParent(prefab.transform, false);
            Set(ai.GetComponent<turretAI>(), "maxHeatCurve", new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1)));
        });
    }

    [Fact]
    public void AiGunnerAimsAtThePartTheCrewOrderNames()
    {
        var ship = CaptainsShip();
        ship.sProps.parts = new shipPart[1];
        var turret = AutoTurret(ship);
        var enemy = Ship(Vector3.zero, team: 2);
        ship.transform.position = new Vector3(0, 100, 0);
        enemy.transform.position = new Vector3(0, 100, 40);
        ship.rb.isKinematic = enemy.rb.isKinematic = true; // holding still: only the aim moves
        enemy.sProps.parts = new shipPart[2];
        var balloon = AddPart<balloon>(enemy, 0, new Vector3(0, 10, 0));
        var hull = AddPart<Transform>(enemy, 1, new Vector3(0, -10, 0)).GetComponent<shipPart>();
        hull.hp = 50; // free fire without weapons or engines in sight: the most damaged part
        ship.partCount = 1; enemy.partCount = 2;
        ship.MarkDone(); enemy.MarkDone();
        var gm = GMData.GMDataScript;
        gm.teamData[1].pvp = gm.teamData[2].pvp = true;
        gm.matchStarted = true;
        var captain = playercontrol.localPC.hpModule;
        captain.SetTargettingAggression((int)shipManager.TargetingAggression.aggressive);
        float Aim() => (turret.desiredRot * Vector3.forward).y; // > 0 up at the balloon, < 0 down at the hull

        EngineHost.RunFrames(6 * 60);
        Assert.True(Aim() < -0.1f, "aim " + Aim());
        captain.SetOrders((int)shipManager.CrewOrders.targetBalloons);
        EngineHost.RunFrames(5 * 60);
        Assert.True(Aim() > 0.1f, "aim " + Aim());
    }
}

