using UnityEngine;
using Xunit;

// Ships fly through the physics stand-in and take damage through damageManager, wired as the world scene and
// AirshipGenerator do it (ship prefab spawned on a host, parts instantiated under it and initialized).
public class ShipPhysicsAndDamageTests : TestWorld
{
    public ShipPhysicsAndDamageTests() => HostWorld(0);

    // A plain hull block: collider and shipPart only.
    static shipPart Block(shipManager ship, ushort partNum, Vector3 localPosition, int damageReduction = 0)
        => AddPart(ship, PartPrefab<Transform>(damageReduction: damageReduction), partNum, localPosition);

    // A ship with one forward propellor astern, its pilot at full throttle.
    static shipManager PropellorShip(int pressure)
    {
        var ship = Ship(new Vector3(0, 100, 0), 1, 0);
        var prop = PartPrefab<propellor>("{\"thrustForce\":2000,\"thrustDirection\":{\"x\":0,\"y\":0,\"z\":1}}");
        Set(prop.GetComponent<propellor>(), "propBladeTransform", Child(prop, "blades").transform);
        AddPart(ship, prop, 0, new Vector3(0, 0, -3));
        ship.MarkDone();
        ship.pressureMax = pressure; // the engines' pressure
        ship.playerInputFThrust = 1;
        EngineHost.RunFrames(120);
        return ship;
    }

    [Fact]
    public void ForwardPropellorPushesTheShipForward()
    {
        var ship = PropellorShip(1000);
        Assert.True(ship.rb.velocity.z > 5, "velocity " + ship.rb.velocity);
        Assert.True(ship.transform.position.z > 5, "position " + ship.transform.position);
        Assert.Equal(0, ship.rb.velocity.x, 3);
    }

    [Fact]
    public void PropellorWithoutPressureDoesNotPush()
    {
        var ship = PropellorShip(0);
        Assert.Equal(0, ship.efficiency);
        Assert.Equal(0, ship.rb.velocity.z, 3);
    }

    [Fact]
    public void KamikazeDroneDamagesTheTargetShipsPartsWithinItsBlast()
    {
        var attacker = Ship(new Vector3(0, 100, 0), 2, 0);
        var target = Ship(new Vector3(0, 100, 40), 2, team: 1);
        attacker.rb.isKinematic = target.rb.isKinematic = true; // holding still: only the drone moves
        var swarmPrefab = PartPrefab<DroneSwarm>("{\"droneCount\":1,\"deployWithoutTarget\":true,\"targetType\":2}");
        var swarm = swarmPrefab.GetComponent<DroneSwarm>();
        swarm.deployPoint = Child(swarmPrefab, "deployPoint").transform;
        swarm.deployPoint.localPosition = new Vector3(0, 0, 3);
        Set(swarm, "deployPS", Child(swarmPrefab, "deployPS", typeof(ParticleSystem)).GetComponent<ParticleSystem>());
        var dronePrefab = Child(swarmPrefab, "drone", typeof(shipPart), typeof(Drone));
        var drone = dronePrefab.GetComponent<Drone>();
        JsonUtility.FromJsonOverwrite("{\"droneMovementStyle\":4,\"explodeOnDeath\":true,\"laserBeam\":false,\"translationSpeed\":50,\"detonationBounds\":{\"x\":1,\"y\":1,\"z\":1}}", drone);
        drone.ds = swarm;
        drone.sp = dronePrefab.GetComponent<shipPart>();
        drone.sp.standalone = true;
        drone.sp.props = new partProps { maxHp = 10, neighbors = new int[0] };
        Set(drone, "detonationPS", EngineHost.NewPrefab("detonation"));
        swarm.drones = new[] { drone };
        var swarmPart = AddPart(attacker, swarmPrefab, 0, Vector3.zero);
        var droneSp = swarmPart.GetComponent<DroneSwarm>().drones[0].sp;
        droneSp.partNum = 1; droneSp.sm = attacker; attacker.sProps.parts[1] = droneSp; droneSp.initialize.Invoke(); // AddSlavePartToNode
        var near = Block(target, 0, new Vector3(0, 0, -2));
        var far = Block(target, 1, new Vector3(0, 0, 40));
        attacker.MarkDone(); target.MarkDone();
        attacker.pressureMax = target.pressureMax = 1000;
        EngineHost.RunFrames(180);
        Assert.Equal(50, near.hp);
        Assert.Equal(100, far.hp);
        Assert.False(droneSp.alive);
    }

    [Fact]
    public void BlastDamageFollowsArmourBlastResistanceAndCover()
    {
        var ship = Ship(new Vector3(0, 100, 0), 5, team: 1);
        var plain = Block(ship, 0, new Vector3(3, 0, 0));
        var armoured = Block(ship, 1, new Vector3(-3, 0, 0), damageReduction: 50);
        var resistA = Block(ship, 2, new Vector3(0, 0, 3));
        var resistB = Block(ship, 3, new Vector3(0, 0, -3));
        resistA.props.blastResist = resistB.props.blastResist = true;
        var sheltered = Block(ship, 4, new Vector3(0, 6, 0));
        var wall = new GameObject("wall").AddComponent<BoxCollider>(); // default layer: blocks the blast
        wall.transform.position = new Vector3(0, 103, 0);
        wall.size = new Vector3(10, 1, 10);
        damageManager.Explosion(new Vector3(0, 100, 0), 10, 60, 10, false);
        Assert.Equal(40, plain.hp);               // 60 full
        Assert.Equal(100 - 60 * 55 / 100, armoured.hp); // 50% armour, 10 penetration: 55% gets through
        Assert.Equal(70, resistA.hp);             // blast-resistant parts share the blast: 60 / 2
        Assert.Equal(70, resistB.hp);
        Assert.Equal(100, sheltered.hp);          // behind the wall
    }

    [Fact]
    public void DestroyedPartTakesTheSmallerSeveredChunkWithIt()
    {
        // 4 - 0 - 1 - 2 - 3 in a row, 10 m apart; the blast destroys part 2 only.
        var ship = Ship(new Vector3(0, 100, 0), 5, team: 1);
        int[][] neighbors = { new[] { 1, 4 }, new[] { 0, 2 }, new[] { 1, 3 }, new[] { 2 }, new[] { 0 } };
        var parts = new shipPart[5];
        for (ushort i = 0; i < 5; i++)
        {
            parts[i] = Block(ship, i, new Vector3(i == 4 ? -10 : 10 * i, 0, 0));
            parts[i].props.neighbors = neighbors[i];
        }
        damageManager.Explosion(ship.transform.TransformPoint(parts[2].transform.localPosition), 2, 500, 0, false);
        Assert.False(parts[2].alive);
        Assert.False(parts[3].alive);             // severed from the bigger chunk
        Assert.False(parts[3].gameObject.activeSelf);
        Assert.True(parts[0].alive && parts[1].alive && parts[4].alive);
        Assert.Equal(100, parts[1].hp);
    }
}
