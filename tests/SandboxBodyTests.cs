using UnityEngine;
using Xunit;

// The sandbox's player: he watches from the free camera, and V takes him to his body, which the NetworkManager put at the
// battle scene's start position above the ship: he lands on the ship (the Ex Skiff's balloon), on its team at full hit points, and
// dies and respawns in its chamber as in the world.
public class SandboxBodyTests : EngineTest
{
    [Fact]
    public void VTakesTheSandboxPlayerToHisBodyOnTheShipWhoDiesAndRespawnsAsInTheWorld()
    {
        StartGame();
        Do("type ChatCanvas/Chat/Input /sandbox", "frames 120");
        Assert.True(playercontrol.localPC.spectating);
        Do("key V", "frames 120");
        Assert.False(playercontrol.localPC.spectating);
        Assert.InRange(Vector3.Distance(playercontrol.localPC.transform.position, playercontrol.localPC.originalHomeShip.transform.position), 2f, 5f); // standing on its balloon
        playerHP hp = playercontrol.localPC.hpModule;
        Assert.Equal((0, 100), (hp.team, hp.hp));
        Do("key W down", "frames 600", "key W up", "frames 900"); // off the balloon into the sea
        Assert.True(hp.dead);
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        Assert.False(hp.dead);
        NoErrors();
    }
}
