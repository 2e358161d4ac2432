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

// A challenge completed in play (the Heavy Cannon's research challenge, in the start's world): it stands still in the sandbox,
// counts in an expedition, unlocks its part in the hangar's palette and is saved at quit.
public class ChallengeInPlayTests : EngineTest
{
    const Challenge gate = Challenge.rsHeavyWp;

    [Fact]
    public void ChallengeCompletedInPlayUnlocksItsPartsAndIsSavedAtQuit()
    {
        StartGame();
        Do("type ChatCanvas/Chat/Input /sandbox", "frames 120");
        QuestManager.qm.AdvanceChallenge(gate); // the sandbox: challenges stand still
        Assert.False(QuestManager.qm.IsChallengeComplete(gate));

        EngineHost.Reset();
        StartGame();
        DeployExampleShip();
        QuestManager.qm.AdvanceChallenge(gate); // in an expedition it counts
        Assert.True(QuestManager.qm.IsChallengeComplete(gate));
        Assert.Contains("Completed: RsHeavyWp", Notifications());

        Do("quit");
        EngineHost.Reset();
        StartGame(); // back in the hangar: the palette offers the part
        Do("click Canvas/Splash/Build", "key Tab");
        Assert.NotNull(GameObject.Find("Canvas/PartMenus/PartsMenu/Depot/Parts/Heavy Cannon"));
        NoErrors();
    }
}

// The targeting order from the start: the HUD's crew orders menu at the helm (H held) -> playerHP -> the ship the player pilots
// (a crew order to the AI gunner is CrewOrdersAndMonsterTests').
public class TargetingOrderTests : TestWorld
{
    [Fact]
    public void TargetingChosenInTheOrdersMenuDecidesWhichShipsTheGunnersMayEngage()
    {
        StartGame();
        Deploy();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400", "key E", "frames 5");
        var ship = playercontrol.localPC.homeShip;
        var enemy = OtherShip(new Vector3(0, 120, 300), 2);
        Do("frames 60");
        enemy.team = 2; // its captain at the helm
        var teams = GMData.GMDataScript.teamData;
        Assert.False(ship.VerifyTarget(enemy)); // defensive (the default): only ships that attacked this crew
        teams[0].attackedByTeams[2] = true;
        Assert.True(ship.VerifyTarget(enemy));
        teams[0].attackedByTeams[2] = false;

        Do("key H down", "frames 2", "click HUD/Hud/CrewOrders/aggressive");
        Assert.Equal("Only target unallied ships", GameObject.Find("HUD/Hud/CrewOrders/Tooltip").GetComponent<Text>().text);
        Do("key H up", "frames 5");
        Assert.True(ship.VerifyTarget(enemy));
        Do("frames 400", "key H down", "frames 2", "click HUD/Hud/CrewOrders/aggressive", "key H up", "frames 5");
        Assert.Contains("Order already set.", ChatLines());
        GMData.GMDataScript.teamData[0].AddAlly(2); // allies are never targets
        Assert.False(ship.VerifyTarget(enemy));
        NoErrors();
    }
}
