// The world's encounters: the AI ships CellManager spawns (by difficulty, the cargo ships), saves of the game's example
// ship with a bounty; the world's path finder (NavNetManager: no nodes, the cells have no nets of their own, so AI ships
// fly straight); the AI captain (AutoPilot) the airship prefab gives an AI ship.
using System.Collections.Generic;
using System.Linq;
using UnityEditor.Events;
using UnityEngine;

static partial class Scenes
{
    internal static partial class LW
    {
        public static void Encounters(CellManager cm)
        {
            var nav = Inactive("NavNet", null, typeof(NavNetManager)).GetComponent<NavNetManager>();
            nav.nodes = new NavNetNode[0];
            nav.pathQueue = new List<AutoPilot>();
            nav.gameObject.SetActive(true);
            var spawn = new CellData.ShipSpawn { airship = ShipText(Raider()), spawnOdds = 1, bounty = 100 };
            CellData.SpawnSet Set() => new CellData.SpawnSet { shipSpawns = new[] { spawn }, spawnPoints = new Transform[0], odds = 1 };
            cm.airshipSpawnsByDifficulty = Enumerable.Range(0, 3).Select(i => Set()).ToArray();
            cm.cargoShipSpawns = Set();
            cm.cargoShipSpawns.shipSpawns = new[] { new CellData.ShipSpawn { airship = spawn.airship, bounty = 100 } }; // odds 0: no cargo ship sails the open sea unbidden
        }

        // The AI raider: a deck of five hull blocks, a propeller at each end of it (turning the ship on the spot), the engine forward
        // with a balloon on it, a ballast amidships (for the height of its target) between two balloons and a cannon aft between the
        // propellers (weapon group 1, firing aft): its only weapon, so the raider is beaten (disarmed) when it falls; no helm.
        static SaveData3 Raider()
        {
            var parts = new (int id, byte x, byte y, byte z)[] { (Parts.Hull, 21, 0, 24), (Parts.Hull, 22, 0, 24), (Parts.Ballast, 23, 0, 24), (Parts.Hull, 24, 0, 24),
                (Parts.Hull, 25, 0, 24), (Parts.Propeller, 21, 0, 23), (Parts.Propeller, 25, 0, 23), (Parts.Engine, 23, 0, 25), (Parts.Balloon, 23, 1, 25),
                (Parts.Balloon, 22, 1, 24), (Parts.Balloon, 24, 1, 24), (Parts.Cannon, 23, 0, 23) };
            return Save(parts);
        }

        // switched on by the ship once its parts are in (shipManager.FinalizeBuild); the look a buffed (summoned) ship takes
        public static void AICaptain(shipManager sm)
        {
            Set(sm, "materialSwapOptions", new[] { new Material(Shader.Find("Standard")) { name = "Spectral" } });
            sm.autoCaptainModule = Prefab("AutoCaptain", null, typeof(AutoPilot));
            var ap = sm.autoCaptainModule.GetComponent<AutoPilot>();
            ap.enabled = false;
            // its gains, each divided by the ship's own torque/thrust/lift over its drag when the ship is done (FindGains)
            ap.turnPGainStart = 500; ap.turnDMult = 20; ap.rTurnPGainStart = 500; ap.rTurnDMult = 20;
            ap.thrustPGainStart = 2500; ap.thrustDMult = 50; ap.liftPGainStart = 15000; ap.liftDMult = -60;
        }
    
        // The home isle's events: the escort artifact may be spotted over it (CellData.hasEscortArtifact); a summoning bell (rung at
        // night by a blow, it summons an AI ship with a skull bounty over the isle) and a resource cache (claimed with E for the crew
        // and its allies), pseudoTrees of its LayerCake, tagged "tree" and "active" for the blows and the use key.
        static SummoningBell Bell(GameObject island, Vector3 at, TextAsset ship)
        {
            var bell = Prefab("SummoningBell", island.transform, typeof(BoxCollider), typeof(AudioSource), typeof(SummoningBell)).GetComponent<SummoningBell>();
            bell.tag = "tree";
            bell.transform.localPosition = at;
            bell.GetComponent<BoxCollider>().size = new Vector3(1, 2, 1);
            bell.audSrc = bell.GetComponent<AudioSource>();
            bell.otherBells = new SummoningBell[0];
            Set(bell, "shipToSummon", ship);
            Set(bell, "requiresToolToMine", false);
            Set(bell, "dropsResource", CargoParcel.CargoItem.none);
            Set(bell, "hp", 1000); // rung again and again
            bell.particleSpawnPoint = bell.transform;
            return bell;
        }

        public static void IsleEvents(GameObject island, EscortTheArtifact artifact)
        {
            var cell = island.GetComponent<CellData>();
            cell.hasEscortArtifact = true;
            Set(artifact, "chargedPS", Make("ChargedPS", artifact.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>()); // its glow, cloned where a ship is transmuted
            Set(artifact, "mapMarker", Make("MapMarker", artifact.transform).transform);
            Bell(island, new Vector3(-6, 120.3f, -4.9f), ShipText(ExampleShip())); // at the spur's west end, behind the cache
            SharkBell(island);
            var cache = Prefab("ResourceCache", island.transform, typeof(MeshFilter), typeof(BoxCollider), typeof(Activatable), typeof(ResourceCache)).GetComponent<ResourceCache>();
            cache.tag = ActivatableTag;
            cache.GetComponent<BoxCollider>().size = new Vector3(1, 2, 1);
            cache.transform.localPosition = new Vector3(-5, 120.3f, -4.9f); // on the spur, west of the tree, past the rock
            Set(cache, "hp", 2); // claimable (3: locked until the isle's installation falls), once the cell rolls its resources
            cache.spawnChance = 1;
            Set(cache, "meshFilter", cache.GetComponent<MeshFilter>());
            Set(cache, "activationCollider", cache.GetComponent<BoxCollider>());
            Set(cache, "HUDMarker", Prefab("HUDMarker", cache.transform));
            var use = cache.GetComponent<Activatable>();
            Set(cache, "activator", use);
            UnityEventTools.AddVoidPersistentListener((UnityEngine.Events.UnityEventBase)FieldOf(typeof(Activatable), "onActivation").GetValue(use), cache.DamageTree);
            UnityEventTools.AddVoidPersistentListener((UnityEngine.Events.UnityEventBase)FieldOf(typeof(Activatable), "onGetNote").GetValue(use), cache.GetNote);
            cache.cacheContents = new cubeProps.PartCost(CargoParcel.CargoItem.wood, 20);
            cell.resourceCaches = new[] { cache };
            WeatherShrine(island);
            cell.lc.GetTrees();
        }

        // The weather shrine on the isle's top (WeatherController): two levers, each submitting its bit (0 or 1); four submissions set the
        // world's weather (GMData.newWeather), each change costing the shrine's tree (a pseudoTree of the LayerCake) a hit.
        static void WeatherShrine(GameObject island)
        {
            var shrine = Prefab("WeatherShrine", island.transform, typeof(ParticleSystem), typeof(AudioSource), typeof(WeatherController)).GetComponent<WeatherController>();
            shrine.transform.localPosition = new Vector3(-20, 101, -60);
            var tree = Prefab("ShrineTree", shrine.transform, typeof(BoxCollider), typeof(pseudoTree)).GetComponent<pseudoTree>();
            tree.particleSpawnPoint = tree.transform;
            Set(shrine, "tree", tree);
            Set(shrine, "ps", shrine.GetComponent<ParticleSystem>());
            Set(shrine, "aud", shrine.GetComponent<AudioSource>());
            for (int bit = 0; bit < 2; bit++)
            {
                var lever = Prefab("Lever" + bit, shrine.transform, typeof(BoxCollider), typeof(Activatable)).GetComponent<Activatable>();
                lever.tag = ActivatableTag;
                lever.activateText = "E: Pull Lever";
                lever.transform.localPosition = new Vector3(2 * bit - 3, 0, 2);
            }
        }

        // The levers' E, on the live isle (the scene file's listeners): lever n submits bit n.
        public static void ShrineLevers(CellData isle)
        {
            var shrine = isle.GetComponentInChildren<WeatherController>(true);
            for (int bit = 0; bit < 2; bit++)
            {
                int b = bit;
                var lever = shrine.transform.Find("Lever" + bit).GetComponent<Activatable>();
                ((UnityEngine.Events.UnityEvent<playercontrol>)FieldOf(typeof(Activatable), "onActivation").GetValue(lever)).AddListener(pc => shrine.SubmitBit(b));
            }
        }
    }
}
