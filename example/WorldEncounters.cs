// The world's encounters: the AI ships CellManager spawns (by difficulty, the cargo ships), saves of the game's example
// ship with a bounty; the world's path finder (NavNetManager: no nodes, the cells have no nets of their own, so AI ships
// fly straight); the AI captain (AutoPilot) the airship prefab gives an AI ship.
using System.Collections.Generic;
using System.Linq;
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
            var spawn = new CellData.ShipSpawn { airship = ShipText(ExampleShip()), spawnOdds = 1, bounty = 100 };
            CellData.SpawnSet Set() => new CellData.SpawnSet { shipSpawns = new[] { spawn }, spawnPoints = new Transform[0], odds = 1 };
            cm.airshipSpawnsByDifficulty = Enumerable.Range(0, 3).Select(i => Set()).ToArray();
            cm.cargoShipSpawns = Set();
        }

        // switched on by the ship once its parts are in (shipManager.FinalizeBuild)
        public static void AICaptain(shipManager sm)
        {
            sm.autoCaptainModule = Prefab("AutoCaptain", null, typeof(AutoPilot));
            sm.autoCaptainModule.GetComponent<AutoPilot>().enabled = false;
        }
    }
}
