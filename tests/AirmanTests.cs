using System.Linq;
using UnityEngine;
using Xunit;

// The world's player, driven from the start: the README's example session up to the respawn on the ship, whose
// propeller and Heavy Cannon give way to the README's cabinets (a tool cabinet beside the chamber, a spyglass cabinet on the engine's
// balloon) and two deck blocks behind the helm.
public class AirmanTests : EngineTest
{
    static void Respawned()
    {
        var s = Session();
        int i = s.IndexOf("click Canvas/PartMenus/PartsMenu/Depot/Parts/Propeller") - 1;
        s.RemoveRange(i, 9);
        s.InsertRange(i, Session("key A down", "(the pilot steps off there):"));
        StartGame();
        Do(s.Concat(new[] { "click HUD/Respawn/QuickSelectChamber", "frames 400" }).ToArray());
    }

    static playercontrol PC => playercontrol.localPC;
    static Vector3 OnDeck => PC.activePlatform.InverseTransformPoint(PC.transform.position);

    [Fact]
    public void WalksOnTheDeckAndLeavesTheHelm()
    {
        Respawned();
        var start = OnDeck;
        Do("key D down", "frames 15", "key D up");
        Assert.True(OnDeck.z - start.z > 0.5f && PC.cc.isGrounded, "walked across the deck: " + start + " to " + OnDeck);
        Do("key A down", "frames 40", "key A up", "key E", "frames 30");
        Assert.True(PC.movementOverride, "at the helm");
        Do("key E", "frames 120");
        Assert.False(PC.movementOverride);
        Assert.True(PC.cc.isGrounded && OnDeck.y > start.y - 0.1f, "stands on the ship behind the helm: " + OnDeck);
        NoErrors();
    }

    [Fact]
    public void TheSuicideButtonLeavesABodyAndBringsBackTheRespawnMenu()
    {
        Respawned();
        Do("key Tab", "click HUD/Menu/Suicide", "frames 5");
        Assert.True(PC.hpModule.dead);
        Assert.Contains(Object.FindObjectsOfType<DeadBody>(), b => b.gameObject.activeInHierarchy);
        Do("frames 300");
        Assert.Equal(UI_HUDManager.HudState.respawn, UI_HUDManager.HUDCanvas.huds);
        NoErrors();
    }

    [Fact]
    public void AFallIntoTheSeaEndsOnTheSeabed()
    {
        Respawned();
        Do("key D down", "frames 60", "key D up", "frames 600");
        Assert.True(PC.submerged && PC.hpModule.dead);
        Assert.Equal(UI_HUDManager.HudState.respawn, UI_HUDManager.HUDCanvas.huds);
        NoErrors();
    }

    [Fact]
    public void TheCabinetsRevolverFiresAndReloads()
    {
        Respawned();
        Do("key LeftArrow down", "frames 521", "key LeftArrow up", "key E", "frames 60");
        var ammo = GameObject.Find("HUD/Hud/Tools/Ammo0").GetComponent<UnityEngine.UI.Text>();
        Assert.Equal("6", ammo.text);
        Assert.IsType<Revolver>(PC.activeTool);
        Do("key Mouse0", "frames 30");
        Assert.Equal("5", ammo.text);
        Do("key R", "frames 120");
        Assert.Equal("6", ammo.text);
        Do("key E", "frames 60");
        Assert.Null(PC.activeTool);
        Do("key E", "frames 60");
        Assert.IsType<Revolver>(PC.activeTool); // returned to the cabinet and taken again
        NoErrors();
    }

    [Fact]
    public void APunchDamagesThePartAhead()
    {
        Respawned();
        var helm = PC.homeShip.GetComponentInChildren<controlStation>().GetComponent<shipPart>();
        int hp = helm.hp;
        Do("key Mouse1", "frames 40");
        Assert.True(helm.hp < hp, "helm hp " + hp + " to " + helm.hp);
        Assert.True(PC.inventory.scrap > 0);
        NoErrors();
    }

    [Fact]
    public void TheSpyglassZooms()
    {
        Respawned();
        Do("key D down", "frames 15", "key D up", "key RightArrow down", "frames 1042", "key RightArrow up", "key E", "frames 60", "key Mouse0", "frames 30");
        Assert.IsType<SpyGlass>(PC.activeTool);
        Assert.True(PC.camCon.zoom);
        NoErrors();
    }
}
