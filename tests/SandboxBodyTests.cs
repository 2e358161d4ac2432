using UnityEngine;
using Xunit;

// The sandbox's player: he watches from the free camera, and V takes him to his body, which the NetworkManager put at the
// battle scene's start position above the ship: he lands on the ship (the Ex Skiff's balloon).
public class SandboxBodyTests : EngineTest
{
    [Fact]
    public void VTakesTheSandboxPlayerToHisBodyOnTheShip()
    {
        StartGame();
        Do("type ChatCanvas/Chat/Input /sandbox", "frames 120");
        Assert.True(playercontrol.localPC.spectating);
        Do("key V", "frames 120");
        Assert.False(playercontrol.localPC.spectating);
        Assert.InRange(Vector3.Distance(playercontrol.localPC.transform.position, playercontrol.localPC.originalHomeShip.transform.position), 2f, 5f); // standing on its balloon
        NoErrors();
    }
}
