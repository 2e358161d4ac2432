// Scene "battle" (build index 3): the single-player sandbox the hangar's Sandbox button and /sandbox load
// (migrateToBattle.EnterBattle). The world's pieces (WorldScene.cs) in game mode sand, and what only this scene holds:
// its NetworkManager (the world hosts itself: the game player and airship prefabs), the spawn points (spawnManager,
// tag "spawnMan") where the built ship spawns, and the sandbox tools (SandboxMenu) in the HUD.
using UnityEngine;
using UnityEngine.Networking;

static partial class Scenes
{
    static void Battle()
    {
        World(GameModesData.GameModes.sand);

        var spawns = LW.Inactive("SpawnManager", null, typeof(spawnManager));
        spawns.tag = "spawnMan";
        var spm = spawns.GetComponent<spawnManager>();
        spm.spawnPoints = new[] { Make("ShipSpawn", spawns.transform) };
        spm.spawnPoints[0].transform.position = new Vector3(0, 120, 0);
        spm.playerSpawn = Make("PlayerSpawn", spawns.transform, typeof(NetworkStartPosition)); // the player starts above the ship (V takes him from the free camera to his body)
        spm.playerSpawn.transform.position = new Vector3(0, 125, 0);
        spawns.SetActive(true);

        // the game's lobbyOverrides beside it holds the connections ready for battle the players' observers are rebuilt from (none: one player)
        var net = LW.Inactive("NetworkManager", null, typeof(lobbyOverrides));
        var lo = net.GetComponent<lobbyOverrides>();
        lo.dontDestroyOnLoad = false;
        lo.enabled = false;
        var nm = net.AddComponent<NetworkManager>();
        nm.dontDestroyOnLoad = false;
        nm.maxConnections = 1;
        nm.playerPrefab = GamePlayerPrefab();
        nm.spawnPrefabs.Add(ShipPrefab());
        nm.spawnPrefabs.Add(LW.ArmedCharge());
        net.SetActive(true);

        var tools = LW.Inactive("Sandbox", UI_HUDManager.HUDCanvas.allMenus[2].transform, typeof(RectTransform), typeof(SandboxMenu));
        var sb = tools.GetComponent<SandboxMenu>();
        LW.Set(sb, "showInMode", GameModesData.GameModes.sand);
        LW.Button("FreeCam", tools.transform, sb.ToggleFreeCam);
        LW.Set(sb, "spawnModeText", LW.Text("Label", LW.Button("SpawnMode", tools.transform, sb.ChangeShipSpawnMode).transform, "Spawn Mode: Preset"));
        LW.Button("FillCargoHold", tools.transform, sb.FillCargoHold);
        LW.Button("PassTime", tools.transform, sb.PassTime);
        LW.Button("SwapShip", tools.transform, sb.SwapShip);
        LW.Button("AddAI", tools.transform, sb.AddAI);
        tools.SetActive(true);
    }
}
