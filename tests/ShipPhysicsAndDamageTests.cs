using System.Linq;
using UnityEngine;
using Xunit;

// Ships fly through the physics stand-in and take damage through damageManager: the lobby's example ship deployed into the
// start's world (its parts in save order: hull blocks 0-2 of the deck, 3 the riser, 4 the respawn chamber, 5 the helm, 6 the
// engine, 7 the propeller, 8 the cannon, 9-10 the balloons).
public class ShipPhysicsAndDamageTests : TestWorld
{
    public ShipPhysicsAndDamageTests()
    {
        StartGame();
        DeployExampleShip();
    }

    static shipManager Ship => playercontrol.localPC.homeShip;
    static int[] Hp => Ship.sProps.parts.Select(p => p.hp).ToArray();

    static void Blast(Vector3 at, float radius, int damage, int penetration) { damageManager.Explosion(at, radius, damage, penetration, false); Do("frames 2"); }

    [Fact]
    public void ThrottledShipStandsWithoutItsEnginesPressureAndFliesForwardOnIt()
    {
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
        Blast(Ship.sProps.parts[6].transform.position, 0.3f, 500, 0); // the engine is gone: no pressure
        Do("key E", "key W down", "frames 120");
        Assert.Equal(0, Ship.efficiency);
        Assert.True(Ship.rb.velocity.magnitude < 0.5f, "velocity " + Ship.rb.velocity);
        Ship.sProps.parts[6].Rebuild();
        Do("frames 120");
        Assert.True(Vector3.Dot(Ship.rb.velocity, Ship.transform.forward) > 1, "velocity " + Ship.rb.velocity);
        NoErrors();
    }

    [Fact]
    public void BlastDamageFollowsArmourBlastResistanceAndCover()
    {
        Ship.rb.isKinematic = true;
        var parts = Ship.sProps.parts;
        parts[0].props.damageReductionPercent = 50; // an armoured hull block
        Blast(parts[6].transform.position, 0.6f, 60, 10); // at the engine: the hull block beside it, the next one and the chamber over it are in reach
        Assert.Equal(new[] { 200 - 60 * 55 / 100, 140, 200, 200, 40, 100, 90, 100, 120, 150, 150 }, Hp); // 50% armour, 10 penetration: 55% gets through

        parts[9].props.blastResist = parts[10].props.blastResist = true;
        Blast((parts[9].transform.position + parts[10].transform.position) / 2, 0.6f, 60, 0); // blast-resistant parts share the blast
        Assert.Equal(new[] { 120, 120 }, Hp.Skip(9));

        var wall = new GameObject("wall").AddComponent<BoxCollider>(); // default layer: blocks the blast
        wall.transform.position = parts[7].transform.position + new Vector3(0, 0, -0.8f);
        wall.size = new Vector3(3, 3, 0.1f);
        Blast(parts[7].transform.position + new Vector3(0, 0, -1.2f), 1, 60, 0); // behind the propeller and the cannon over it
        Assert.Equal(new[] { 100, 120 }, Hp.Skip(7).Take(2));
        NoErrors();
    }

    [Fact]
    public void DestroyedPartTakesTheSmallerSeveredChunkWithIt()
    {
        var parts = Ship.sProps.parts;
        Blast(parts[1].transform.position, 0.4f, 500, 0); // the middle deck block: the riser and the helm on it are cut off
        Assert.Equal(new[] { 1, 2, 3, 5 }, parts.Where(p => !p.alive).Select(p => (int)p.partNum));
        Assert.False(parts[5].gameObject.activeSelf);
        Assert.Equal(200, parts[0].hp);
        NoErrors();
    }
}
