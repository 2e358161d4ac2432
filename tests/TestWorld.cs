using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

// What the start's scenes do not hold, for the tests that need it: a new Steam session, another player in the world and another
// crew's ship, a remote player joining the lobby.
public abstract class TestWorld : EngineTest
{
    // SteamManager allows one SteamAPI init a process; each test (and each restart) is a session of its own.
    protected static void NewSteamSession() => typeof(SteamManager).GetField("s_EverInialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

    // Another player in the start's world: a game player from the start's player prefab, spawned by the server with its own
    // commands for messages to it alone, and put on a team as the team assignment (SetPlayerTeam) does.
    protected static playerHP RemotePlayer(int team, bool captain, string alias)
    {
        var p = Object.Instantiate(((lobbyOverrides)NetworkManager.singleton).gamePlayerPrefab).GetComponent<playerHP>();
        NetworkServer.Spawn(p.gameObject);
        p.pc.cmds.SpawnSoloCommands();
        p.alias = alias; p.hp = p.hpMax; p.isCaptain = captain;
        p.SetTeam(team, 0);
        GMData.GMDataScript.teamData[team].AddPlayerToTeam(p);
        GMData.GMDataScript.UpdatePlayerScoreboardData(p, p.pc.cmds.scp);
        return p;
    }

    // Another crew's ship in the start's world: the world's example skiff (as the host's /spawn brings it), built on that team.
    protected static shipManager OtherShip(Vector3 at, int team) => AirshipGenerator.AsyncFileToShip(
        AirshipGenerator.TextToSave(CellManager.cellManager.airshipSpawnsByDifficulty[0].shipSpawns[0].airship.bytes), at, Quaternion.identity, commands.cmds, 7, team).GetComponent<shipManager>();

    // A remote player connects, is given a lobby player, and its client asks for the lobby state with its Steam id
    // (lobbyPlayerManager.Start does that on the joining client; here the host runs that command for it).
    protected static (NetworkClient client, lobbyPlayerManager player) Join(string alias, ulong steamID)
    {
        var client = new NetworkClient();
        client.Connect("127.0.0.1", NetworkManager.singleton.networkPort);
        ClientScene.Ready(client.connection);
        ClientScene.AddPlayer(client.connection, 0);
        EngineHost.RunFrame();
        var lpm = client.connection.playerControllers.FirstOrDefault()?.gameObject?.GetComponent<lobbyPlayerManager>();
        if (lpm == null) return (client, null);
        typeof(lobbyPlayerManager).GetMethod("CmdRequestLobbyState", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(lpm, new object[] { DMTeamManager.DMTM.version, steamID, new byte[1024], 1024 });
        EngineHost.RunFrames(3);
        lpm.alias = alias; // his own Steam name (this process has one Steam user)
        return (client, lpm);
    }
}
