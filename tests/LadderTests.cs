using UnityEngine;
using Xunit;

// The ladder part (playercontrol's ladder path), from the start: the README's deck ship with a Ladder where the helm stands,
// on the riser the captain respawns facing.
public class LadderTests : TestWorld
{
    [Fact]
    public void TheCaptainWalksToTheLadderAndClimbsIt()
    {
        ShipPartsTests.Launch("Ladder");
        var pc = playercontrol.localPC;
        Do("key W down", "frames 30", "key W up");
        Assert.True(pc.ladderMode && pc.lastLadder == Object.FindObjectOfType<ladder>().gameObject, "at the ladder: " + pc.transform.position);
        float foot = pc.transform.position.y;
        Do("key Space down", "frames 25", "key Space up");
        Assert.True(pc.transform.position.y - foot > 1.5f, "climbed from " + foot + " to " + pc.transform.position.y);
        NoErrors();
    }

    [Fact]
    public void DeployableLadderLowersAndRaisesItsRungs()
    {
        ShipPartsTests.Launch("Deployable Ladder");
        var rung = Object.FindObjectOfType<deployableLadder>().rungs[0].transform;
        Do("key E", "frames 120");
        Assert.Equal(-1.3f, rung.localPosition.y, 2);
        Do("key E", "frames 120");
        Assert.Equal(-0.05f, rung.localPosition.y, 2);
        NoErrors();
    }
}
