using UnityEngine;
using Xunit;

// The rules of fittings a crew uses on its ship beyond their use by its own crew (ShipPartsTests): the README's deck ship with
// the part where the helm stands, launched from the start, and another crew's captain who joined the host's lobby.
public class ShipFittingsTests : TestWorld
{
    [Fact]
    public void ShipDoorStaysShutForAnEnemyAndOpensForAnAllyOfBothSides()
    {
        StartGame();
        var stranger = WithPlayers(ShipPartsTests.LaunchSession("Door"), ("stranger", 2, true))[0];
        var door = Object.FindObjectOfType<Door>();
        door.TryActivate(stranger.pc);
        Do("frames 120");
        Assert.Equal(-1, door.a.GetFloat("active"));

        var teams = GMData.GMDataScript.teamData;
        teams[0].AddAlly(2);
        door.TryActivate(stranger.pc);
        Do("frames 10");
        Assert.False(door.isActive); // an ally only when both crews call each other allies
        teams[2].AddAlly(0);
        door.TryActivate(stranger.pc);
        Do("frames 200");
        Assert.True(door.isActive);
        Assert.Equal(1, door.a.GetFloat("active"));
        NoErrors();
    }

    [Fact]
    public void HealingStationHealsNoFurtherThanFullHealth()
    {
        ShipPartsTests.Launch("Healing Station");
        var hp = playercontrol.localPC.hpModule;
        hp.hp = 80;
        Do("key E");
        Assert.Equal(hp.hpMax, hp.hp);
        hp.hp = hp.hpMax + 150; // the bonus a respawn gives
        Do("key E");
        Assert.True(hp.hp > hp.hpMax); // kept: a heal takes none of it
        NoErrors();
    }

    [Fact]
    public void ScrapBoxGivesScrapOnATapAndTakesItBackOnAHold()
    {
        ShipPartsTests.Launch("Scrap Box");
        var inv = playercontrol.localPC.inventory;
        Do("key E", "frames 5", "key E", "frames 5");
        Assert.Equal(inv.maxScrap, inv.scrap); // the second tap takes too (none: the inventory is full)
        Do("key E down", "frames 70", "key E up");
        Assert.Equal(0, inv.scrap);
        NoErrors();
    }
}
