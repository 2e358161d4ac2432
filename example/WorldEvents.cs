// The home isle's siege (a captain's "/siege" in the lobby, then Launch): the fort the game builds for him there (the example
// ship with its siege starter, a part no player can build: E starts a wave, its sign reads "Start Siege", "Siege Wave (n/3)", ...;
// its storm gathers over the cell), and the three waves of AI ships with bounties that come at it from the isle's north-east.
// The isle's synthesizer (CaptureSynthesizer): switched on by a cell's encounter roll, the nearest player ship within 100 m of
// its capture point holds it; 15 minutes later it gives its contents to that ship's crew.
using System.Linq;
using UnityEngine;

static partial class Scenes
{
    internal static partial class LW
    {
        public static void SiegeFort(SiegeStarter ss, GameObject b)
        {
            b.tag = ActivatableTag;
            ss.activateText = "Start Siege";
            Set(ss, "tMesh", Prefab("Sign", b.transform, typeof(TMPro.TextMeshPro)).GetComponent<TMPro.TextMeshPro>());
            ss.GetComponentInChildren<TMPro.TextMeshPro>().text = "Start Siege";
            var storm = Prefab("Storm", b.transform, typeof(MeshRenderer), typeof(Microstorm)).GetComponent<Microstorm>();
            Set(storm, "shroudRenderer", storm.GetComponent<MeshRenderer>());
            Set(storm, "cloudsRenderer", Prefab("Clouds", storm.transform, typeof(MeshRenderer)).GetComponent<MeshRenderer>());
            foreach (var r in storm.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = new Material(Shader.Find("Standard")) { name = r.name };
            Set(storm, "innerRadius", 400f); Set(storm, "outerRadius", 600f);
            Set(storm, "subWeather", new Microstorm.SubWeather { weatherType = 1, weatherEffect = MapData.Weather.rainy }); // a storm with lightning and rain
            Set(ss, "storm", storm);
        }

        public static void Siege(GameObject island)
        {
            var parts = ExampleShip();
            // first in the save (the fort is built around it: it is in before the ship is finished), beside the deck by the propeller
            parts.objID = parts.objID.Prepend(Parts.SiegeFort).ToArray();
            parts.posx = parts.posx.Prepend((byte)23).ToArray(); parts.posy = parts.posy.Prepend((byte)0).ToArray(); parts.posz = parts.posz.Prepend((byte)23).ToArray();
            parts.rot = new byte[parts.objID.Length]; parts.savedWeaponGroups = parts.savedWeaponGroups.Prepend((sbyte)-1).ToArray();
            Transform Point(string name, Vector3 at) { var t = Make(name, island.transform).transform; t.localPosition = at; return t; }
            var wave = new CellData.ShipSpawn { airship = ShipText(ExampleShip()), bounty = 100 };
            island.GetComponent<CellData>().expeditionSieges = new[] { new CellData.ExpeditionSiege { fortress = new CellData.ShipSpawn { airship = ShipText(parts) },
                fortressSpawn = Point("SiegeFortSpawn", new Vector3(0, 150, 200)), shipSpawn = Point("SiegeShipSpawn", new Vector3(40, 150, 200)),
                waveSpawns = Enumerable.Range(0, 3).Select(i => new CellData.SpawnSet { shipSpawns = new[] { wave }, spawnPoints = new[] { Point("SiegeWave" + i, new Vector3(400, 150, 500)) } }).ToArray() } };
        }

        public static void Synthesizer(GameObject island)
        {
            var s = Prefab("Synthesizer", island.transform, typeof(CaptureSynthesizer), typeof(CellTransform)).GetComponent<CaptureSynthesizer>(); // it and its marker leave the isle (Awake)
            s.transform.localPosition = new Vector3(0, 100, 60); // on the isle's top, north of the spawn
            Fill(s, "fanTransform", "a", "mapMarkerTransform", "sythesizerContentsTransform", "capturePoint");
            var marker = (Transform)FieldOf(typeof(CaptureSynthesizer), "mapMarkerTransform").GetValue(s); // its map marker with the time left, shown while it is active
            Set(s, "mapTimerText", Prefab("Timer", marker, typeof(TMPro.TextMeshPro)).GetComponent<TMPro.TextMeshPro>());
            marker.gameObject.AddComponent<CellTransform>();
            marker.gameObject.SetActive(false);
            Set(s, "fanSpinSpeed", 90f);
            Set(s, "controlledColor", Color.green); Set(s, "uncontrolledColor", Color.white);
            Set(s, "cd", island.GetComponent<CellData>());
            island.GetComponent<CellData>().synthesizer = s;
        }
    }
}
