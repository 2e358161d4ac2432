using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Fights seen from the start: the README's ship with a gun given two more quarter turns (Q twice before it is placed,
// twice after) so it fires forward, at the AI ship the host brings or at the ship's own far end; a destroyed part drops its wreck;
// a gun turned at the helm hurts its pilot, whom the healing station heals; a boarding charge planted on a part blows it off.
public class ShipsUnderFireTests : TestWorld
{
    static string Pick(string part) => "click Canvas/PartMenus/PartsMenu/Depot/Parts/" + part;

    static void PlaceTurned(List<string> s, string part)
    {
        int i = s.IndexOf(Pick(part)) + 2;
        s.RemoveAt(i);
        s.InsertRange(i, new[] { "key Q", "key Q", "key Mouse0", "key Q", "key Q" });
        Do(s.Concat(new[] { "click HUD/Respawn/QuickSelectChamber", "frames 400" }).ToArray());
    }

    static shipManager[] Ships => GMData.GMDataScript.allAirships.ToArray();

    [Fact]
    public void AutoTurretToggledOnShootsPartsOffTheAiShipTheHostBrings()
    {
        StartGame();
        var s = Session("click Canvas/Splash/Build");
        s.RemoveRange(s.IndexOf(Pick("Heavy Cannon")) - 1, 5); // no Heavy Cannon: its wood goes to the turret
        s[s.IndexOf(Pick("Helm"))] = Pick("Auto Turret"); // where the helm stood: the captain respawns facing it
        PlaceTurned(s, "Auto Turret");
        var t = Object.FindObjectOfType<turret>();
        Do("key E", "frames 5", "key E", "frames 5");
        Assert.Equal("Disable Auto Targetting", CrosshairManager.crosshair.actText.text);

        UnityEngine.Random.InitState(3);
        Do("key T", "type ChatCanvas/Chat/Input /spawn 0 0", "frames 5");
        var ai = Ships.Single(sm => sm.isAI);
        int parts = ai.livingParts, fired = 0;
        for (int i = 0; i < 3000 && ai.livingParts == parts; i++) { Do("frames 2"); if (t.GetAmmo(0) < 4) fired++; }
        Assert.True(fired > 0 && ai.livingParts < parts, "parts " + ai.livingParts);
        Assert.Contains(EngineHost.AllGameObjects, g => g.name.EndsWith("(debris)(Clone)") && g.activeInHierarchy); // the part shot off falls
        NoErrors();
    }

    [Fact]
    public void CannonAimedAtItsOwnShipFiresUntilTheEngineAtTheFarEndFallsOff()
    {
        StartGame();
        var s = Session("click Canvas/Splash/Research");
        s.RemoveRange(s.IndexOf(Pick("Propeller")) - 1, 4); // the Heavy Cannon in the propeller's place, on the deck, facing the chamber and the engine
        PlaceTurned(s, "Heavy Cannon");
        var engine = Object.FindObjectOfType<engine>().GetComponent<shipPart>();
        Do("key E", "key Alpha1");
        var hp = new List<int>();
        for (int i = 0; i < 3000 && engine.alive; i++) { Do("frames 2"); hp.Add(engine.hp); }
        Assert.True(!engine.alive && !engine.gameObject.activeSelf && hp.Distinct().Count() > 3, string.Join(",", hp.Distinct())); // shot after shot
        Assert.Contains(EngineHost.AllGameObjects, g => g.name == "Engine (debris)(Clone)" && g.activeInHierarchy);
        Assert.True(playercontrol.localPC.homeShip.gameObject.activeSelf);
        NoErrors();
    }

    [Fact]
    public void HealingStationHealsThePilotHisOwnCannonHurt()
    {
        StartGame();
        var s = Session("click Canvas/Splash/Build");
        int i = s.IndexOf("key S down");
        s.RemoveRange(i, s.IndexOf("key Alpha1") + 1 - i); // no propeller and Heavy Cannon: on the engine's balloon a healing station, a Cannon on it firing at the helm
        s.InsertRange(i, new[] { "key Tab", Pick("Healing Station"), "key Tab", "key Mouse0", "key Tab", Pick("Cannon"), "key Tab", "key Q", "key Mouse0", "key Alpha1" });
        Do(s.Concat(new[] { "click HUD/Respawn/QuickSelectChamber", "frames 400", "key E", "frames 600", "key Alpha1", "frames 200", "key Alpha1" }).ToArray());
        var hp = GameObject.Find("HUD/Hud/Hitpoints/Counter").GetComponent<UnityEngine.UI.Text>();
        Assert.Equal("20", hp.text); // two shots
        Do("key E", "frames 60", "key RightArrow down", "frames 1042", "key RightArrow up", "key W down", "frames 5", "key W up", "key D down", "frames 4", "key D up",
           "key C down", "frames 30", "key E", "frames 5");
        Assert.Equal("70", hp.text);
        NoErrors();
    }

    [Fact]
    public void BoardingChargePlantedOnAPartBlowsItOffUnlessDisarmed()
    {
        ShipPartsTests.Launch("Charge Cabinet");
        Do("key E", "frames 60", "key Mouse0", "frames 60"); // a charge taken from the cabinet, planted on it
        var charge = Object.FindObjectOfType<ArmedCharge>();
        Assert.Same(Object.FindObjectOfType<toolCabinent>().transform, charge.parent);
        Do("key E", "frames 200");
        Assert.True(!charge); // disarmed: it spins off and is gone
        var cabinet = Object.FindObjectOfType<toolCabinent>().GetComponent<shipPart>();
        Do("key E", "frames 60", "key Mouse0", "frames 400");
        Assert.False(cabinet.alive);
        Assert.Contains(EngineHost.AllGameObjects, g => g.name == "Charge Cabinet (debris)(Clone)");
        NoErrors();
    }
}
