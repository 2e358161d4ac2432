// Scene "deathmatch", continued: the world map's factions, weather and hazards (WorldScene.cs calls LW.MapFeatures and,
// for the player prefab, LW.WeatherEffects).
using System.Linq;
using UnityEngine;

static partial class Scenes
{
    internal static partial class LW
    {
        // The factions, weather and hazards of the world map, on GMData and the island cell (before CellManager places it).
        public static void MapFeatures(GMData gm, GameObject island)
        {
            Factions(gm);
            Weather(gm);
            Hazards(island);
            Facilities(island);
        }

        // A cell prefab (before CellManager instantiates it): its name and place on the map, brought up (SetActive) with quality by the
        // player's distance (LayerCake: no trees), and moved with the world's origin when the player's cell changes.
        public static CellData Cell(string name, Vector2Int location)
        {
            var cell = Prefab(name, null, typeof(CellData), typeof(CellTransform)).GetComponent<CellData>();
            cell.location = location;
            cell.cellName = name;
            cell.discoverable = false;
            (cell.lc = cell.gameObject.AddComponent<LayerCake>()).GetTrees();
            return cell;
        }

        // A second cell, 3 cells north of the isle: a rock with a delivery point, where faction attacks send their quarry (to a cell 3-4
        // off with one, Contracts.GetDestinationWithinRange; the host's /checkcells names the cells with none in reach). Its address.
        public static string NorthRock()
        {
            var cell = Cell("North Rock", new Vector2Int(0, 3));
            Prefab("DeliveryPoint", cell.transform, typeof(CFDeliveryPoint));
            EngineHost.RegisterResource("Cells/North Rock", cell.gameObject);
            return "Cells/North Rock";
        }

        // The map (M; the HUD's Map menu): a camera looking down on the world around the player; under the pointer (MapCasting) the
        // cell's name, owner and influencers, and the note of the map blip there (layer 25: a ship's blip, a facility's marker).
        public static void MapMenu(UI_HUDManager hm)
        {
            var menu = hm.allMenus[7].transform;
            var map = Make("WorldMap", menu, typeof(RectTransform), typeof(MapCasting)).GetComponent<MapCasting>();
            map.GetComponent<RectTransform>().sizeDelta = new Vector2(800, 800);
            Set(map, "mapRect", map.GetComponent<RectTransform>());
            hm.mapCamera.orthographic = true;
            hm.mapCamera.transform.rotation = Quaternion.Euler(90, 0, 0);
            hm.mapCamera.targetTexture = new RenderTexture(800, 800, 16); // the map's square image
            Set(map, "mapCamera", hm.mapCamera);
            foreach (var f in new[] { "outputText", "locationName", "locationInfo" })
                Set(map, f, Make(f, map.transform, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>());
            Set(map, "ownerImage", Make("Owner", map.transform, typeof(RectTransform), typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.UI.Image>());
        }

        // The damage modifier over a rival faction's ship (DamageModifierDisplay): the share of damage dealt or taken by fleet power.
        public static void DamageModifier(shipManager sm)
        {
            var d = Prefab("DamageModifier", sm.transform, typeof(TMPro.TextMeshPro), typeof(DamageModifierDisplay)).GetComponent<DamageModifierDisplay>();
            Set(d, "text", d.GetComponent<TMPro.TextMeshPro>());
            Set(d, "sm", sm);
        }

        // A ship's blip as the map's pointer finds it (layer 25).
        public static void MapBlip(GameObject blip, string note)
        {
            blip.layer = 25;
            var c = blip.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.size = new Vector3(60, 10, 60);
            blip.AddComponent<Note>().note = note;
        }

        // The factions' flags (GMData.flagGenerator): a clan's colours paint its ships' blips, map markers and banners.
        static void Factions(GMData gm)
        {
            var flags = ScriptableObject.CreateInstance<FlagGenerator>();
            Set(flags, "highSaturationColors", new[] { Color.red, Color.blue, Color.green, Color.yellow, new Color(0, 1, 1), new Color(1, 0, 1) });
            Set(flags, "patterns", Enumerable.Range(0, 14).Select(i => new Texture2D(16, 16)).ToArray()); // the three factions use patterns 12, 0 and 13
            foreach (var m in new[] { "borderMaterial", "blipCoreMaterial", "bannerMaterial" }) Set(flags, m, new Material(Shader.Find("Standard")) { name = m });
            Set(gm, "flagGenerator", flags);
        }

        // The nine kinds of weather newWeather selects (0 to 8; /weather, the shrine, a new day): calm (0-2), storm (3-5, type 1:
        // lightning strikes) or squall (6-8), each overcast, rain or snow; and the lightning strike a storm calls (a particle bolt, thunder).
        static void Weather(GMData gm)
        {
            var effects = new[] { MapData.Weather.None, MapData.Weather.rainy, MapData.Weather.snowy };
            Set(gm, "weathers", Enumerable.Range(0, 9).Select(i => new Microstorm.SubWeather { weatherType = i / 3, weatherEffect = effects[i % 3] }).ToArray());
            var bolt = Prefab("LightningStrike", null, typeof(ParticleSystem), typeof(AudioSource), typeof(LightningStrike));
            var ls = bolt.GetComponent<LightningStrike>();
            Set(ls, "audioSource", bolt.GetComponent<AudioSource>());
            Set(ls, "nearbyAudioClips", new[] { new AudioClip { length = 2 } });
            Set(ls, "distantAudioClips", new[] { new AudioClip { length = 4 } });
            Set(gm, "lightningStrikePrefab", bolt);
            // the snow that falls around the camera while snow is the weather (SnowManager): a box of flakes, one burst
            var snow = Inactive("Snow", null, typeof(SnowManager));
            var flakes = Make("Flakes", snow.transform, typeof(ParticleSystem), typeof(ParticleSystemRenderer), typeof(AudioSource));
            var ps = flakes.GetComponent<ParticleSystem>();
            var shape = ps.shape; shape.scale = Vector3.one * 9;
            Set(ps, "bursts", new[] { new ParticleSystem.Burst { count = 1600 } });
            flakes.GetComponent<ParticleSystemRenderer>().material = new Material(Shader.Find("Standard")) { name = "Snowflake" };
            var sm = snow.GetComponent<SnowManager>();
            sm.ps = ps; sm.weatherType = MapData.Weather.snowy;
            Set(sm, "audSrc", flakes.GetComponent<AudioSource>());
            snow.SetActive(true);
        }

        // The local player's view of each kind of weather (playercontrol.weatherEffects, by newWeather): clouds, rain or snow around him.
        public static void WeatherEffects(playercontrol pc)
        {
            pc.weatherEffects = Enumerable.Range(0, 9).Select(i => Prefab("Weather" + i, pc.transform, typeof(ParticleSystem))).ToArray();
            foreach (var e in pc.weatherEffects) e.SetActive(false);
        }
    
        // The island's hazards: a kill zone off its shore (the saw-toothed rocks: ship parts inside are cut down, with the saw's sound).
        static void Hazards(GameObject island)
        {
            var rocks = Prefab("KillZone", island.transform, typeof(BoxCollider), typeof(KillZone));
            rocks.transform.localPosition = new Vector3(0, 100, 300);
            var zone = rocks.GetComponent<BoxCollider>();
            zone.isTrigger = true;
            zone.size = new Vector3(60, 60, 60);
            Fill(rocks.GetComponent<KillZone>(), "sawAudio", "buzzAudio");
            Set(rocks.AddComponent<EffectOnCollision>(), "effect", Prefab("Sparks", null, typeof(ParticleSystem))); // sparks on what enters
        }
    
        // The factions' facilities on the island, held by the faction with the most influence in its cell: a bunker and a ship
        // factory (more influence), a listening post (rival ship positions), a radar tower (pings 10 t and heavier ships within
        // 2.5 km on the owner's map), each with its map marker; the owner's banner (InfluenceDisplay).
        static void Facilities(GameObject island)
        {
            int n = 0;
            foreach (var kind in new[] { typeof(FactionBunker), typeof(ShipFactory), typeof(ListeningPost), typeof(ShipRadar) })
            {
                var f = Prefab(kind.Name, island.transform, kind);
                f.transform.localPosition = new Vector3(-150 + 100 * n++, 30, -150);
                var marker = Prefab("MapMarker", f.transform, typeof(SpriteRenderer));
                MapBlip(marker, kind.Name); // the map's pointer names it
                Set(f.GetComponent(kind), "mapMarker", marker);
                if (f.GetComponent<ShipRadar>()) Set(f.GetComponent<ShipRadar>(), "radarCenter", f.AddComponent<CellTransform>().transform); // off the isle (ShipRadar.Awake), it moves with the origin itself
            }
            FactionBoard(island.transform.Find("FactionBunker").gameObject.AddComponent<ContractProvider>());
            var banner = Prefab("Banner", island.transform, typeof(InfluenceDisplay));
            banner.GetComponent<InfluenceDisplay>().bannerRend = Prefab("Cloth", banner.transform, typeof(MeshRenderer)).GetComponent<MeshRenderer>();
        }

        // The bunker's contract board (ContractProvider): faction attacks, hunts of difficulty 4 kept by the server for any faction
        // while it holds no facility or while its faction holds the cell; done, each gives the faction influence in the cell.
        static void FactionBoard(ContractProvider board)
        {
            Set(board, "possibleContractTypes", new[] { Contracts.Contract.ContractType.hunt });
            Set(board, "minDifficulty", 4); Set(board, "maxDifficulty", 4);
            board.contractCount = 3;
            board.factionProvider = true;
            board.serverManagedContracts = true;
        }

        // The HUD's "Bunker" button opens the bunker board's contracts as its board does in the game (the live isle's bunker).
        public static void FactionBoardMenu(CellData isle, UI_HUDManager hm) =>
            Button("Bunker", hm.allMenus[2].transform, isle.GetComponentInChildren<FactionBunker>(true).GetComponent<ContractProvider>().OpenContractSelector);

        // The hardest of the world's AI ships (airshipSpawnsByDifficulty[3]: a faction attack's quarry; the host's /spawn 3 0): a galleon,
        // a deck of 10 by 10 hull blocks under twenty balloons, 11.7 t, with the example ship's chamber, helm, engine and cannon, a propeller
        // at each end of the deck and a ballast amidships (as the raider's: its AI climbs off the sea with it).
        public static void GalleonSpawn(CellManager cm)
        {
            var parts = new System.Collections.Generic.List<(int id, byte x, byte y, byte z)>();
            for (byte x = 20; x < 30; x++)
            {
                for (byte z = 20; z < 30; z++) parts.Add((Parts.Hull, x, 0, z));
                parts.Add((Parts.Balloon, x, 1, 20)); parts.Add((Parts.Balloon, x, 1, 29));
            }
            parts.AddRange(new (int, byte, byte, byte)[] { (Parts.RespawnPod, 26, 1, 24), (Parts.Helm, 22, 1, 24), (Parts.Engine, 24, 1, 25), (Parts.Propeller, 20, 0, 19), (Parts.Propeller, 29, 0, 19),
                (Parts.Ballast, 25, 1, 24), (Parts.Cannon, 24, 1, 21) });
            var galleon = new CellData.ShipSpawn { airship = ShipText(Save(parts.ToArray())), spawnOdds = 1, bounty = 200 };
            cm.airshipSpawnsByDifficulty = cm.airshipSpawnsByDifficulty.Append(new CellData.SpawnSet { shipSpawns = new[] { galleon }, spawnPoints = new Transform[0], odds = 1 }).ToArray();
        }

        // A tornado (TornadoDriver, the Tornado part of a ship of its own): its funnel wanders on the sea up to 100 m about the
        // part (a slow figure of eight, 1000 s a round) and spins, lifts and draws in the ships of its cell within 150 m of it and
        // 600 m above the sea.
        static void Tornado(TornadoDriver td, shipPart sp)
        {
            Set(td, "sp", sp);
            Set(td, "mr", sp.GetComponent<MeshRenderer>());
            Fill(td, "tornadoRoot", "anchor");
            var curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
            foreach (var (f, v) in new[] { ("speedMultiplier", 0.002f), ("maxDisplacement", 100f), ("radius", 150f), ("height", 600f), ("spinForce", 200000f), ("liftForce", 60000f), ("suckForce", -60000f) })
                Set(td, f, v);
            Set(td, "radiusCurve", curve);
            Set(td, "heightCurve", curve);
        }

        // The tornado as the world spawns it: an AI ship of a tornado and a balloon (odds 0: none rises unbidden; the host's /spawn d 1 brings one).
        public static void TornadoSpawn(CellManager cm)
        {
            var tornado = new CellData.ShipSpawn { airship = ShipText(Save((Parts.Tornado, 24, 0, 24), (Parts.Balloon, 24, 1, 24))) };
            foreach (var set in cm.airshipSpawnsByDifficulty) set.shipSpawns = set.shipSpawns.Append(tornado).ToArray();
        }
    }
}
