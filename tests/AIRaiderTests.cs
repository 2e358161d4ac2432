using System.Linq;
using UnityEngine;
using Xunit;

// The host's AI raider (/spawn 0 0), from the start: its AI captain flies it at the player's ship, to its height, its aft
// cannon's shots hit it.
public class AIRaiderTests : EngineTest
{
    [Fact]
    public void TheSpawnedRaiderClimbsToThePlayersShipAndItsShotsHitIt()
    {
        Random.InitState(4); // the rolls of a run with AIRMEN_SEED=4
        StartGame();
        Deploy();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        var ship = playercontrol.localPC.homeShip.GetComponent<shipManager>();
        int Hitpoints() => ship.sProps.parts.Where(p => p).Sum(p => p.hp);
        int before = Hitpoints();
        Do("type ChatCanvas/Chat/Input /spawn 0 0", "frames 300");
        var raider = GMData.GMDataScript.allAirships.Single(s => s.isAI);
        Assert.InRange(raider.transform.position.y - ship.transform.position.y, -3, 3); // spawned 20 m below, its ballast brought it up
        for (int i = 0; i < 40 && Hitpoints() == before; i++) Do("frames 300"); // its passes, each a minute or so
        Assert.True(Hitpoints() < before, before + " -> " + Hitpoints());
        NoErrors();
    }
}
