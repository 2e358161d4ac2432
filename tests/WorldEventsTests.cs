using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The world's events on the start's home isle: the escort artifact (EscortTheArtifact, charged by transmuting pressureless ships near
// the ship it follows) and the weather shrine (WeatherController -> GMData). The race is WorldEncounterTests'.
public class WorldEventsTests : TestWorld
{
    public WorldEventsTests()
    {
        StartGame();
        DeployExampleShip();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400");
    }

    // The HUD's quest popups shown over the next frames (one a frame, as the popup animation allows).
    static List<string> Popups(int frames)
    {
        var shown = new List<string>();
        var name = UI_HUDManager.HUDCanvas.transform.Find("HUDContainer/QuestPopup/Name").GetComponent<Text>();
        for (int i = 0; i < frames; i++)
        {
            name.text = "";
            EngineHost.RunFrame();
            if (name.text != "") shown.Add(name.text);
        }
        return shown;
    }

    // An enemy ship (the example skiff, team 1) of the given mass at its start (what FinalizeBuild recorded), near the player's.
    static shipManager Enemy(Vector3 offset, float mass)
    {
        var enemy = OtherShip(playercontrol.localPC.homeShip.transform.position + offset, 1);
        EngineHost.RunFrames(30);
        enemy.rb.isKinematic = true; // held where it is
        Set(enemy, "startMass", mass);
        return enemy;
    }

    static void LoseEngine(shipManager ship) => damageManager.DamagePart(ship.sProps.parts.First(p => p.GetComponent<engine>()), 100000); // pressureless

    [Fact]
    public void ArtifactIsChargedByTransmutedShipsUntilItDeliversToTheEscort()
    {
        var ship = playercontrol.localPC.homeShip;
        ship.rb.isKinematic = true;
        var artifact = GMData.GMDataScript.escortArtifact;
        var notes = new List<string>();
        NotificationCenter.createNotification += (n, _) => { if (n.text.Contains("transmuted")) notes.Add(n.text); };
        var spot = ship.transform.position + new Vector3(30, -ship.transform.position.y, 0); // the server spots it in the cell and tells the clients
        artifact.SnapToPosition(spot);
        commands.cmds.RpcSetEscortPosition(spot);
        Assert.True(artifact.gameObject.activeSelf);
        Assert.Contains("Artifact Spotted", Popups(3));

        var first = Enemy(new Vector3(200, 0, 0), 30000);
        var second = Enemy(new Vector3(-200, 0, 0), 30000);
        EngineHost.RunFrames(70); // it picks the ship to follow
        Assert.True(ship.escorting);

        LoseEngine(first);
        EngineHost.RunFrames(302); // 5 s on the first is gone (DestroyShip), the second transmuted before the artifact's next look around
        Assert.Equal(new[] { "Ship transmuted, artifact charged!(60%)" }, notes);
        Assert.True(artifact.gameObject.activeSelf);

        int stockpiled = QuestManager.qm.resourceStockpile.resources.Sum();
        LoseEngine(second);
        var shown = Popups(5);
        Assert.False(artifact.gameObject.activeSelf); // 60000 t of the 50000 t it holds: delivered
        Assert.False(ship.escorting);
        Assert.Contains("Artifact Fully Charged", shown);
        Assert.True(QuestManager.qm.resourceStockpile.resources.Sum() > stockpiled);
        NoErrors();
    }

    // ---- the weather shrine on the home isle: four pulls of its two levers (a bit each) set the world's weather, each change costs its tree a hit ----

    [Fact]
    public void WeatherSetAtTheShrineHoldsThroughTheNextNewDay()
    {
        var gm = GMData.GMDataScript;
        var shrine = Object.FindObjectOfType<WeatherController>();
        var tree = shrine.GetComponentInChildren<pseudoTree>();
        int hp = tree.treeHP;
        void Pull(params int[] levers) { foreach (int l in levers) shrine.transform.Find("Lever" + l).GetComponent<Activatable>().Activate(playercontrol.localPC); } // E at each
        Pull(0, 1, 0, 1);
        Assert.Equal(7, gm.newWeather); // (0b0101 + 2) % 16
        Assert.True(tree.treeHP < hp);
        hp = tree.treeHP;
        Pull(0, 1, 1, 1);
        Assert.Equal(-1, gm.newWeather); // past the 9 kinds of weather: none
        Assert.True(tree.treeHP < hp);

        UnityEngine.Random.InitState(1); // the server's draw for a new day would be 3
        Do("type ChatCanvas/Chat/Input /tod 0.999", "frames 120"); // midnight: a new day brings new weather, but not right after a change at the shrine
        Assert.True(gm.GetTimeOfDay() < 0.5f);
        Assert.Equal(-1, gm.newWeather);
        Do("type ChatCanvas/Chat/Input /tod 0.999", "frames 120"); // the next midnight draws new weather again
        Assert.NotEqual(-1, gm.newWeather);
        NoErrors();
    }
}
