using System.Linq;
using UnityEngine;
using Xunit;

// Issue 25's rest, from the start: the captain's crew orders reach the AI gunner's ship, within the orders' cooldown.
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
}
