using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The world's events, wired as the world scene has them: the "Transmutation Loop" race (RaceManager, its RaceCheckpoint
// rings entered through ShipEnterableZone triggers, commands syncing the passes), the escort artifact (EscortTheArtifact
// charged by transmuting pressureless ships near the ship it follows) and the weather shrine (WeatherController → GMData).
public class WorldEventsTests : TestWorld
{
    // An expedition host (GMData, the world map of 4 x 4 cells, the host's own player commands), its HUD and meta progress
    // (the artifact escort quest's stages), the local player captain of team 0 with its commands for messages to it alone,
    // and the player's own airship.
    static shipManager World(float mass = 1000, Action<GameObject> onIsland = null)
    {
        NewSteamSession();
        var bpf = new GameObject("buildPrefabs");
        bpf.SetActive(false);
        bpf.AddComponent<buildPrefabs>().prefabs = new GameObject[0];
        Set(bpf.GetComponent<buildPrefabs>(), "resourceStockpileCaps", Enumerable.Repeat(99999, CargoParcel.allCargoDatas.cargoDatas.Length).ToArray());
        Set(bpf.GetComponent<buildPrefabs>(), "rewardCargo", new[] { CargoParcel.CargoItem.wood, CargoParcel.CargoItem.oil }); // the daily quests' rewards
        bpf.SetActive(true);
        new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
        InputRelay(); // the chat (where hauls are listed) reads its keys from it
        Chat();
        var qm = Quests();
        qm.allQuests[8].questStages = new[] { QuestManager.Challenge.artifactEscortFound, QuestManager.Challenge.artifactEscortControlled, QuestManager.Challenge.artifactEscortDelivered }
            .Select(c => new QuestManager.QuestStage { questChallenge = c, requiresChallenges = new QuestManager.Challenge[0] }).ToArray();
        Hud();

        var gm = new GameObject("GMData").AddComponent<GMData>();
        gm.GameMode = GameModesData.GameModes.expedition;
        gm.ceilingStart = 500;
        gm.waterBase = new GameObject("Water").AddComponent<UnityStandardAssets.Water.WaterBase>();
        var cells = WorldMap(Vector2Int.zero, island =>
        {
            var cake = island.GetComponent<CellData>().lc = island.AddComponent<LayerCake>(); // its trees; brought up (SetActive) with quality by the player's distance
            onIsland?.Invoke(island);
            cake.GetTrees();
        });

        var pc = HostPlayer();
        pc.hpModule.SetTeam(0, 0);
        pc.hpModule.isCaptain = true;
        var solo = new GameObject("solo").AddComponent<commands>();
        solo.pc = pc;
        NetworkServer.Spawn(solo.gameObject);
        pc.cmds.onlyThisUser = solo;
        gm.teamData[0].AddPlayerToTeam(pc.hpModule);
        EngineHost.RunFrame();
        pc.camCon.pc = pc;
        cells.SetPlayer(pc.cam.transform); // as playercontrol.Start does for the local player: the cells around it come up

        var ship = Ship(new Vector3(0, 150, 0), team: 0, extra: typeof(BoxCollider));
        ship.rb.mass = mass;
        pc.originalHomeShip = ship;
        EngineHost.RunFrame();
        return ship;
    }

    // The HUD's quest popups shown over the next frames (one a frame, as the popup animation allows).
    static List<string> Popups(int frames)
    {
        var shown = new List<string>();
        var name = UI_HUDManager.HUDCanvas.transform.Find("QuestName").GetComponent<Text>();
        for (int i = 0; i < frames; i++)
        {
            name.text = "";
            EngineHost.RunFrame();
            if (name.text != "") shown.Add(name.text);
        }
        return shown;
    }

    static int Stockpiled => QuestManager.qm.resourceStockpile.resources.Sum();

    // ---- the escort artifact: follows the heaviest player ship near it; pressureless ships near it are transmuted ----

    // The artifact (WorldScene: inactive until spotted) in the world of an expedition map.
    static EscortTheArtifact Artifact()
    {
        var md = new GameObject("Map").AddComponent<ExpeditionMapData>();
        md.metersAcross = 4096;
        GMData.GMDataScript.md = md;
        var go = new GameObject("EscortArtifact", typeof(ParticleSystem));
        go.SetActive(false);
        var artifact = GMData.GMDataScript.escortArtifact = go.AddComponent<EscortTheArtifact>();
        Set(artifact, "chargedPS", go.GetComponent<ParticleSystem>());
        return artifact;
    }

    // An enemy ship of the given mass with one engine (its pressure).
    static shipPart EnemyWithEngine(Vector3 position, float mass)
    {
        var enemy = Ship(position, 1, team: 1);
        enemy.rb.mass = mass;
        var prefab = PartPrefab<engine>("{\"noisy\":false}");
        Set(prefab.GetComponent<engine>(), "exhaustPoint", Child(prefab, "exhaust").transform);
        Set(enemy, "startMass", mass); // what FinalizeBuild records once the parts are in
        return AddPart(enemy, prefab, 0, Vector3.zero);
    }

    [Fact]
    public void ArtifactIsChargedByTransmutedShipsUntilItDeliversToTheEscort()
    {
        var ship = World(5000);
        var artifact = Artifact();
        var notes = new List<string>();
        NotificationCenter.CreateNotification note = (n, _) => { if (n.text.Contains("transmuted")) notes.Add(n.text); };
        NotificationCenter.createNotification += note;
        try
        {
            // the server spots it in a cell (CellData) and tells the clients
            var spot = new Vector3(30, 0, 0);
            artifact.SnapToPosition(spot);
            commands.cmds.RpcSetEscortPosition(spot);
            Assert.True(artifact.gameObject.activeSelf);
            Assert.Contains("Artifact Spotted", Popups(3));

            var first = EnemyWithEngine(new Vector3(200, 150, 0), 30000);
            var second = EnemyWithEngine(new Vector3(-200, 150, 0), 30000);
            EngineHost.RunFrames(70); // it picks the ship to follow
            Assert.True(ship.escorting);

            damageManager.DamagePart(first, 1000); // the engine is lost: pressureless
            EngineHost.RunFrames(2);
            Assert.Equal(new[] { "Ship transmuted, artifact charged!(60%)" }, notes);
            Assert.True(artifact.gameObject.activeSelf);

            damageManager.DamagePart(second, 1000);
            var shown = Popups(5);
            Assert.False(artifact.gameObject.activeSelf); // 60000 t of the 50000 t it holds: delivered
            Assert.False(ship.escorting);
            Assert.Contains("Artifact Fully Charged", shown);
            Assert.True(Stockpiled > 0);
        }
        finally { NotificationCenter.createNotification -= note; }
        NoErrors();
    }

    // ---- the weather shrine on the home isle: four levers' bits set the world's weather, each change costs its tree a hit ----

    static void WeatherShrine(GameObject island)
    {
        var tree = Child(island.GetComponent<CellData>().lc.gameObject, "ShrineTree", typeof(pseudoTree)).GetComponent<pseudoTree>();
        var shrine = Child(island, "WeatherShrine", typeof(ParticleSystem), typeof(AudioSource), typeof(WeatherController)).GetComponent<WeatherController>();
        Set(shrine, "tree", tree);
        Set(shrine, "ps", shrine.GetComponent<ParticleSystem>());
        Set(shrine, "aud", shrine.GetComponent<AudioSource>());
    }

    [Fact]
    public void WeatherSetAtTheShrineHoldsThroughTheNextNewDay()
    {
        World(onIsland: WeatherShrine);
        var gm = GMData.GMDataScript;
        var shrine = Object.FindObjectOfType<WeatherController>();
        var tree = Object.FindObjectOfType<pseudoTree>();
        foreach (int bit in new[] { 1, 1, 1, 1 }) shrine.SubmitBit(bit);
        Assert.Equal(7, gm.newWeather); // (0b01010101 + 2) % 16
        Assert.Equal(2, tree.treeHP);
        foreach (int bit in new[] { 0, 0, 1, 3 }) shrine.SubmitBit(bit);
        Assert.Equal(-1, gm.newWeather); // past the 9 kinds of weather: none
        Assert.Equal(1, tree.treeHP);

        UnityEngine.Random.InitState(1); // the server's draw for a new day would be 3
        commands.cmds.CmdSetTimeOfDay(0.999f);
        EngineHost.RunFrames(120); // midnight: a new day brings new weather, but not right after a change at the shrine
        Assert.True(gm.GetTimeOfDay() < 0.5f);
        Assert.Equal(-1, gm.newWeather);
        commands.cmds.CmdSetTimeOfDay(0.999f);
        EngineHost.RunFrames(120); // the next midnight draws new weather again
        Assert.NotEqual(-1, gm.newWeather);
        NoErrors();
    }
}
