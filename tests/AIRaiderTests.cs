using System.Linq;
using UnityEngine;
using Xunit;

// The host's AI raider (/spawn 0 0), from the start: its AI captain flies it at the player's ship, to its height, and its
// guns (the aft cannon, the turret's AI gunner) hit it.
public class AIRaiderTests : EngineTest
{
    [Fact]
    public void TheSpawnedRaiderClimbsToThePlayersShipAndItsShotsHitIt()
    {
        StartGame();
        Deploy();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        var ship = playercontrol.localPC.homeShip.GetComponent<shipManager>();
        int Hitpoints() => ship.sProps.parts.Where(p => p).Sum(p => p.hp);
        int before = Hitpoints();
        Do("type ChatCanvas/Chat/Input /spawn 0 0", "frames 300");
        var raider = GMData.GMDataScript.allAirships.Single(s => s.isAI);
        Assert.InRange(raider.transform.position.y - ship.transform.position.y, -3, 3); // spawned 20 m below, its ballast brought it up
        Do("frames 900");
        Assert.True(Hitpoints() < before, before + " -> " + Hitpoints());
        NoErrors();
    }
}
