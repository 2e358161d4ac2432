using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The start's parts (Parts.Prefabs) on a ship built in the hangar and flown in the world, used by its captain with the
// start's commands: the README's deck ship with the part under test where the helm stands, so the captain respawns facing it.
public class ShipPartsTests : TestWorld
{
    internal static void Launch(string part)
    {
        StartGame();
        Do(LaunchSession(part));
    }

    internal static string[] LaunchSession(string part)
    {
        var session = Session("click Canvas/Splash/Build").Select(l => l.Replace("Parts/Helm", "Parts/" + part)).ToList();
        session.RemoveRange(session.IndexOf("click Canvas/PartMenus/PartsMenu/Depot/Parts/Heavy Cannon") - 1, 5); // no Heavy Cannon: the wood goes to the part
        return session.Concat(new[] { "click HUD/Respawn/QuickSelectChamber", "frames 400" }).ToArray();
    }

    static string Note() => CrosshairManager.crosshair.actText.text;

    [Fact]
    public void AiGunnerHoldsTheTurretUntilTheCaptainTakesItAimsFiresReloadsAndLeaves()
    {
        Launch("Turret");
        var t = Object.FindObjectOfType<turret>();
        var pc = playercontrol.localPC;
        Assert.True(t.isAI); // the AI gunner the ship is given at spawn (commands: AddAIGunner)
        Assert.NotNull(t.GetComponentInChildren<turretAI>());
        Assert.Equal("Hold E: Replace Gunner", Note());

        Do("key E");
        Assert.Null(t.user);
        Do("key E down", "frames 70", "key E up");
        Assert.Same(pc, t.user);
        Do("key RightArrow down", "frames 60", "key RightArrow up", "frames 30");
        Assert.InRange(t.swivel.transform.localEulerAngles.y, 5, 90);

        var ammo = new List<int>();
        Do("key Mouse0 down");
        for (int i = 0; i < 300; i++) { Do("frames 1"); ammo.Add(t.GetAmmo(0)); }
        Do("key Mouse0 up");
        int empty = ammo.IndexOf(0), reloaded = ammo.IndexOf(4, empty);
        Assert.True(empty > 0 && reloaded > empty && ammo.Skip(reloaded).Contains(3), string.Join(",", ammo)); // a magazine of 4 fired, reloaded, fired again

        Do("key E");
        Assert.Null(t.user);
        Assert.False(pc.movementOverride);
        NoErrors();
    }

    [Fact]
    public void DoorOpensAndShutsForItsCrew()
    {
        Launch("Door");
        var door = Object.FindObjectOfType<Door>();
        Assert.Equal("Open", Note());
        Do("key E", "frames 200");
        Assert.True(door.isActive);
        Assert.Equal(1, door.a.GetFloat("active"));
        Do("key E", "frames 200");
        Assert.Equal(-1, door.a.GetFloat("active"));
        NoErrors();
    }
}
