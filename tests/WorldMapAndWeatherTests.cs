using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

// The world of the start as a player reaches it: the host launches with the lobby's example ship, deploys and respawns
// aboard; then the world map (cells, blips, facilities), weather and hazards.
public class WorldMapAndWeatherTests : TestWorld
{
    public WorldMapAndWeatherTests() => NewSteamSession();

    // The world from the start: the host launches with the lobby's example ship, deploys, respawns aboard and takes the
    // helm (with a faction if one is named); what the world logs from here on counts.
    void InWorld(string faction = null)
    {
        StartGame();
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Multiplayer", "frames 60",
            "click LobbyCanvas/DMManager/Lobby/Main/Multiplayer/Host", "frames 120",
            "click LobbyCanvas/DMManager/Lobby/Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60",
            "click LobbyCanvas/DMManager/Lobby/Captain/UseExampleShip", "frames 120");
        if (faction != null) Do("type LobbyCanvas/DMManager/Lobby/Faction " + faction, "frames 5");
        Do("click LobbyCanvas/DMManager/Lobby/HostOptions/Launch", "frames 300",
            "click HUD/reconnectOverlay/SelectSpawn", "frames 5", "click HUD/Contracts/Deployment/Regions/Region(Clone)/Deploy", "frames 700",
            "click HUD/Respawn/QuickSelectChamber", "frames 400", "key E", "frames 5");
        errors.Clear();
    }

    static string MarkerDistance() => GameObject.Find("HUD/markerAnchor/CompassMarker(Clone)/Distance").GetComponent<UnityEngine.UI.Text>().text;

    [Fact]
    public void TeleportingToACellShiftsTheWorldOnceAndTheExtractionMarkerReadsItsDistance()
    {
        InWorld();
        Do("type ChatCanvas/Chat/Input /tp 1 2", "frames 60");
        Assert.Equal(new Vector2Int(1, 2), CellManager.cellManager.currentCell);
        var d = int.Parse(MarkerDistance());
        Do("frames 120");
        Assert.InRange(d, 2200, 2400); // (1,2) to the extraction point (3,3): 2290 m
        Assert.InRange(int.Parse(MarkerDistance()), d - 20, d + 20); // and stays there
        Do("key M", "pointer -286 -286", "frames 30"); // the isle's bunker, its map marker moved with the world
        Assert.Equal("FactionBunker", GameObject.Find("HUD/Map/WorldMap/outputText").GetComponent<TMPro.TMP_Text>().text);
        NoErrors();
    }

    [Fact]
    public void ACaptainOfAFactionLaunchesAndHisShipsBlipShowsTheFactionsColours()
    {
        InWorld("Azure Knights");
        var ship = playercontrol.localPC.originalHomeShip;
        Assert.Equal(1ul, GMData.GMDataScript.teamData[ship.team].clanID);
        Assert.Equal(Color.blue, ship.sProps.blipRenderer.material.GetColor("_PrimaryColor")); // faction 1's flag: blue and white
        Assert.True(ship.sProps.blipRenderer.gameObject.activeSelf);
        NoErrors();
    }

    [Fact]
    public void TheWeatherSetByTheHostBecomesTheWorldsAndItsEffectShowsUntilItIsCleared()
    {
        InWorld();
        var gm = GMData.GMDataScript;
        var effects = playercontrol.localPC.weatherEffects;
        Do("type ChatCanvas/Chat/Input /weather 2", "frames 2"); // snow
        Assert.True(gm.IsSnowing());
        Assert.False(gm.IsWeatherActive(MapData.Weather.rainy));
        Assert.Equal(new[] { 2 }, Enumerable.Range(0, effects.Length).Where(i => effects[i].activeSelf));
        var snow = Object.FindObjectOfType<SnowManager>().ps;
        Do("frames 60");
        Assert.True(snow.isPlaying); // the snow falls around the camera
        Assert.InRange(Vector3.Distance(snow.transform.position, playercontrol.localPC.transform.position), 0, 10); // the player's (Camera.main)
        Do("type ChatCanvas/Chat/Input /weather 1", "frames 2"); // rain replaces it
        Assert.True(gm.IsWeatherActive(MapData.Weather.rainy));
        Assert.False(gm.IsSnowing());
        Do("type ChatCanvas/Chat/Input /weather -1", "frames 2");
        Assert.False(gm.IsWeatherActive(MapData.Weather.rainy));
        Assert.Empty(gm.subWeathers);
        Assert.DoesNotContain(effects, e => e.activeSelf);
        Do("frames 300");
        Assert.False(snow.isPlaying);
        NoErrors();
    }

    [Fact]
    public void AStormStrikesLightningNearThePlayersAndCalmWeatherDoesNot()
    {
        InWorld();
        Do("type ChatCanvas/Chat/Input /weather 1", "frames 600"); // rain, no storm
        Assert.Empty(Object.FindObjectsOfType<LightningStrike>());
        Do("type ChatCanvas/Chat/Input /weather 4", "frames 600"); // a rain storm
        var bolts = Object.FindObjectsOfType<LightningStrike>(); // each lives 10 s: one strikes every 2 to 8 s, within 300 m of a player
        Assert.NotEmpty(bolts);
        Assert.All(bolts, b => Assert.InRange(Vector3.Distance(b.transform.position, playercontrol.localPC.transform.position), 0, 600));
        NoErrors();
    }

    [Fact]
    public void AShipFlyingIntoTheKillZoneLosesThePartsInside()
    {
        InWorld();
        var ship = playercontrol.localPC.originalHomeShip;
        Assert.All(ship.sProps.parts, p => Assert.True(p.alive));
        ship.transform.position = Object.FindObjectOfType<KillZone>().transform.position;
        Do("frames 2");
        Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "Sparks(Clone)"); // struck off the rocks (EffectOnCollision)
        Do("frames 60");
        Assert.Contains(ship.sProps.parts, p => !p.alive);
        NoErrors();
    }

    [Fact]
    public void TheIslesFacilitiesGoToTheFactionWithItsInfluenceAndTheRadarShowsTheShipOnItsMap()
    {
        InWorld("Azure Knights");
        var gm = GMData.GMDataScript;
        var ship = playercontrol.localPC.originalHomeShip;
        var azure = gm.GetClanData(1);
        var contract = new Contracts.Contract { contractedTeam = ship.team }; // a contract done for the home isle's cell
        contract.TryApplyingInfluence(0, 0, 400);
        Assert.Equal(new[] { 0, 0 }, new[] { azure.factoriesControlled, azure.listeningPostsControlled });
        contract.TryApplyingInfluence(0, 0, 200);
        Assert.Equal(new[] { 3, 1 }, new[] { azure.factoriesControlled, azure.listeningPostsControlled }); // bunker, factory, listening post (a facility too)
        Assert.Equal(azure.flag.bannerMaterial, Object.FindObjectOfType<InfluenceDisplay>().bannerRend.material);
        Do("frames 660"); // the radar sweeps every 10 s: the example ship (0.9 t) is too light to show
        Assert.Equal(0, ship.showMapMarker);
        Set(ship, "startMass", 12000f); // as a medium ship
        Do("frames 600", "key M", "pointer -267 -267", "frames 30");
        Assert.Equal(1, ship.showMapMarker);
        Assert.Equal("Ally Ship", GameObject.Find("HUD/Map/WorldMap/outputText").GetComponent<TMPro.TMP_Text>().text); // its marker over it on the map
        NoErrors();
    }

    [Fact]
    public void TheMapShowsTheCellAndTheShipsBlipUnderThePointerAndALeftClickPingsThere()
    {
        InWorld("Azure Knights");
        new Contracts.Contract { contractedTeam = playercontrol.localPC.hpModule.team }.TryApplyingInfluence(0, 0, 600);
        Do("type ChatCanvas/Chat/Input /tp 0 0", "frames 60", "key M", "pointer -267 -267", "frames 30"); // the ship at the ceiling; the whole map (cells 0-3 across 800 units); the pointer on the home isle
        var map = GameObject.Find("HUD/Map/WorldMap").transform;
        string Text(string name) => map.Find(name).GetComponent<TMPro.TMP_Text>().text;
        Assert.Equal(("Home Isle", "Airship"), (Text("locationName"), Text("outputText"))); // the ship's blip over it
        Assert.StartsWith("<align=\"center\">Azure Knights", Text("locationInfo"));
        Assert.Contains("600: Azure Knights", Text("locationInfo"));
        Do("pointer -286 -286", "frames 5"); // 150 m west and south of the isle's centre (7.68 m a unit): the bunker's marker
        Assert.Equal("FactionBunker", Text("outputText"));
        Do("pointer -267 -267", "frames 5");
        Do("key Mouse0", "frames 5"); // a ping where the pointer is: a compass marker by the ship
        var ping = GameObject.Find("HUD/markerAnchor").GetComponentsInChildren<UnityEngine.UI.Text>().Last(t => t.name == "Distance");
        Assert.InRange(int.Parse(ping.text), 0, 60);
        NoErrors();
    }

    [Fact]
    public void ATornadoTheHostSpawnsPushesTheShipNearItsFunnel()
    {
        InWorld();
        var ship = playercontrol.localPC.originalHomeShip;
        var start = ship.transform.position;
        Do("frames 300");
        Assert.InRange(Vector3.Distance(ship.transform.position, start), 0, 5); // the ship hangs where it stopped
        Do("type ChatCanvas/Chat/Input /spawn 0 1", "frames 300"); // a tornado, an AI ship of its own, at the cell's centre by the ship
        var tornado = Object.FindObjectOfType<TornadoDriver>();
        Assert.True(tornado.GetComponentInParent<shipManager>().isAI);
        Assert.InRange(Vector3.Distance(ship.transform.position, start), 30, 1000); // swept round the funnel
        Assert.True(ship.transform.position.y > start.y + 5); // and lifted
        NoErrors();
    }

    [Fact]
    public void TheBunkerBoardOffersFactionAttacksWhoseQuarryTheGalleonComesWhenTheCaptainEntersItsCell()
    {
        Random.InitState(1); // the board's rolls: an attack with no backup ship
        InWorld("Azure Knights");
        Do("click HUD/Hud/Bunker", "frames 5");
        const string offer = "HUD/Contracts/Deployment/Regions/ContractTemplate(Clone)/";
        Assert.Equal("Faction Attack", GameObject.Find(offer + "contractDifficulty").GetComponent<UnityEngine.UI.Text>().text); // a hunt of difficulty 4
        Assert.EndsWith("quarry at North Rock.", GameObject.Find(offer + "contractDescription").GetComponent<UnityEngine.UI.Text>().text); // 3 cells north, a delivery point
        Do("click " + offer + "Accept", "frames 5");
        Assert.DoesNotContain(GMData.GMDataScript.allAirships, s => s.isAI);
        Do("type ChatCanvas/Chat/Input /tp 0 3", "frames 120");
        var quarry = GMData.GMDataScript.allAirships.Single(s => s.isAI);
        Assert.True(quarry.GetStartMass() >= 10000); // heavy enough for a radar tower
        Assert.Equal(1, GMData.GMDataScript.GetClanData(1).activeAttacks);
        NoErrors();
    }
}
