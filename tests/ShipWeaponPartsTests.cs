using System.Linq;
using UnityEngine;
using Xunit;

// The palette's later weapons and fittings (Parts.Gatling and after) on ships in the world: the README's ship with the weapon
// in place of its Heavy Cannon (weapon group 1), flown and fired by its captain with the start's commands.
public class ShipWeaponPartsTests : TestWorld
{
    static void Launch(string weapon)
    {
        StartGame();
        Do(Session("click Canvas/Splash/Build").Select(l => l.Replace("Parts/Heavy Cannon", "Parts/" + weapon)).ToArray());
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400", "key E");
    }

    [Fact]
    public void DroneSwarmInItsWeaponGroupSendsItsDronesToBeamTheEngineOfAnEnemyShipAhead()
    {
        Launch("Drone Swarm");
        var ship = playercontrol.localPC.homeShip.transform;
        var enemy = OtherShip(ship.position + ship.forward * 60, 1);
        Do("frames 60");
        enemy.team = 1; // its captain at the helm
        enemy.rb.isKinematic = true; // held where it is put
        var engine = enemy.GetComponentInChildren<engine>().GetComponent<shipPart>();
        Do("key H down", "frames 2", "click HUD/Hud/CrewOrders/aggressive", "key H up", "key Alpha1"); // any unallied ship a target, the swarm's group on
        for (int i = 0; i < 2000 && engine.alive; i++) Do("frames 1");
        Assert.False(engine.alive);
        Assert.All(UnityEngine.Object.FindObjectOfType<DroneSwarm>().drones, d => Assert.InRange(Vector3.Distance(d.transform.position, enemy.transform.position), 0, 30)); // its three drones out there
        NoErrors();
    }

    [Fact]
    public void GatlingInItsWeaponGroupSpinsUpFiresItsBeltAndReloads()
    {
        Launch("Gatling");
        var g = UnityEngine.Object.FindObjectOfType<fixedGatling>();
        Assert.Equal(0, g.sp.groupNum);
        var ammo = new System.Collections.Generic.List<int>();
        Do("key Alpha1");
        for (int i = 0; i < 900; i++) { Do("frames 1"); ammo.Add(g.ammo); }
        int empty = ammo.IndexOf(0);
        Assert.True(empty > 0 && ammo.Skip(empty).Contains(60) && ammo.Skip(empty).SkipWhile(a => a < 60).Any(a => a < 60), string.Join(",", ammo.Distinct()));

        // a ship of every other new part spawns beside it and stands in the world without errors
        var ids = Enumerable.Range(Parts.RailGun, Parts.Capacitor - Parts.RailGun + 1).ToArray();
        var all = new SaveData3 { version = 1, objID = ids, rot = new byte[ids.Length], posx = ids.Select(i => (byte)(i - 10)).ToArray(), posy = new byte[ids.Length],
            posz = ids.Select(i => (byte)24).ToArray(), savedWeaponGroups = ids.Select(i => (sbyte)0).ToArray() };
        var ship = AirshipGenerator.AsyncFileToShip(all, g.transform.position + Vector3.right * 40, Quaternion.identity, commands.cmds, 100, GMData.GMDataScript.teamData.Length - 1);
        Do("frames 300");
        Assert.Equal(ids.Length + 4, ship.GetComponent<shipManager>().sProps.parts.Count(p => p)); // and the harpoon and three drones, parts of their own
        NoErrors();
    }
}
