using System.Linq;
using UnityEngine;
using Xunit;

// The host's AI raider (/spawn 0 0), from the start: its AI captain (its flight gains, its ballast) flies it to the player's
// ship's height.
public class AIRaiderTests : EngineTest
{
    [Fact]
    public void TheSpawnedRaiderClimbsToThePlayersShipsHeight()
    {
        StartGame();
        Deploy();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        var ship = playercontrol.localPC.homeShip.GetComponent<shipManager>();
        Do("type ChatCanvas/Chat/Input /spawn 0 0", "frames 300");
        var raider = GMData.GMDataScript.allAirships.Single(s => s.isAI);
        Assert.InRange(raider.transform.position.y - ship.transform.position.y, -3, 3); // spawned 20 m below, its ballast brought it up
        NoErrors();
    }
}
