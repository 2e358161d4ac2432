using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// From the start: the captain's crew orders reach the AI gunner's ship, within the orders' cooldown; the sea
// monster summoned by the bell on the home isle's coast.
public class CrewOrdersAndMonsterTests : TestWorld
{
    [Fact]
    public void CrewOrderRetargetsTheAiGunnerAndASecondOrderWaitsForTheCooldown()
    {
        StartGame();
        Deploy("Turret");
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400", "key E", "frames 5");
        var t = Object.FindObjectOfType<turret>();
        Assert.True(t.isAI); // the AI gunner seated at spawn

        Do("key H down", "frames 2", "click HUD/Hud/CrewOrders/targetBalloons", "key H up", "frames 5");
        Assert.Equal(shipManager.CrewOrders.targetBalloons, t.sm.crewOrders);
        Do("key H down", "frames 2", "click HUD/Hud/CrewOrders/targetEngines", "key H up", "frames 5");
        Assert.Equal(shipManager.CrewOrders.targetBalloons, t.sm.crewOrders);
        Assert.Contains(ChatLines(), l => l.StartsWith("You cannot issue another order for 5."));
        NoErrors();
    }

    // The ship's other clients see a pilot's order: the host, off the helm, when one of his crew who joined his lobby pilots it.
    [Fact]
    public void AnOrderFromTheHelmShowsTheRestOfTheCrewTheOrdersPopup()
    {
        StartGame();
        var crew = WithPlayers(ExampleShipDeployment, ("crew", 0, false))[0];
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        var ship = playercontrol.localPC.homeShip;
        crew.pc.CmdGiveOwnership(ship.gameObject); // his client's helm (controlStation.Mount): the ship is his to steer
        typeof(shipManager).GetMethod("CmdSetOrders", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ship, new object[] { (int)shipManager.CrewOrders.targetEngines });
        Do("frames 20");
        Assert.Equal(new[] { "Crew Orders", "Target Engines" }, new[] { "Name", "Reward" }.Select(t => GameObject.Find("HUD/HUDContainer/QuestPopup/" + t).GetComponent<UnityEngine.UI.Text>().text));
        NoErrors();
    }

    [Fact]
    public void TheCoastBellSummonsTheSeaMonsterWhichTheHostsEasyModeWoundsToItsLastHitpoint()
    {
        StartGame();
        Deploy();
        Do("type ChatCanvas/Chat/Input /tod 0.1", "frames 5");
        GameObject.Find("Home Isle(Clone)/MechalodonBell").GetComponent<SummoningBell>().DamageTreeWithTool(playercontrol.localPC.inventory);
        Do("frames 120");
        var shark = GMData.GMDataScript.allAirships.Single(s => s.special == 2);
        Assert.True(shark.isAI && shark.bounty == 200 && shark.aiBrain.enabled);
        Assert.True(shark.transform.position.y < 0, "y " + shark.transform.position.y); // in the sea
        float Distance() => Vector3.ProjectOnPlane(shark.transform.position - playercontrol.localPC.homeShip.transform.position, Vector3.up).magnitude;
        float first = Distance();
        Do("frames 600");
        Assert.True(Distance() < first - 20, first + " -> " + Distance()); // it swims at the player's ship (charge, pass or circle it)
        Do("type ChatCanvas/Chat/Input /easymode", "frames 5");
        Assert.All(shark.sProps.parts.Skip(1), p => Assert.Equal(1, p.hp)); // the vitals
        NoErrors();
    }
}
