using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

// What the start's scenes do not hold, for the tests that need it: a new Steam session, another player in the world and another
// crew's ship, remote players joining the lobby.
public abstract class TestWorld : EngineTest
{
    // SteamManager allows one SteamAPI init a process; each test (and each restart) is a session of its own.
    protected static void NewSteamSession() => typeof(SteamManager).GetField("s_EverInialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

    // A player of the AI's team (the last): no lobby slot or other game call puts a player there (only ships, by ChangeShipTeam), so
    // he is a game player from the start's player prefab, spawned by the server and put on that team as StaggerStart does.
    protected static playerHP AITeamPlayer()
    {
        var p = Object.Instantiate(((lobbyOverrides)NetworkManager.singleton).gamePlayerPrefab).GetComponent<playerHP>();
        NetworkServer.Spawn(p.gameObject);
        p.pc.cmds.SpawnSoloCommands();
        p.alias = "ai"; p.hp = p.hpMax; p.isCaptain = true;
        p.SetTeam(GMData.GMDataScript.teamData.Length - 1, 0);
        GMData.GMDataScript.teamData[p.team].AddPlayerToTeam(p);
        GMData.GMDataScript.UpdatePlayerScoreboardData(p, p.pc.cmds.scp);
        return p;
    }

    // A session of the host's up to his lobby's Launch, then other players join his lobby (Join), each captain of his own crew on his
    // team or one of the host's crew (team 0), by the lobby's commands; the rest of the session, with the launch putting them on
    // their teams (readyPlayer -> StaggerStart), and frames until each is aboard his ship. Their arrival ends with RpcFinishResync,
    // meant for their own client: without a weaver it runs on this host's copy of them, with no first-person rig, and throws in dropAll
    // before their client's respawn (InitiateRespawn), whose server side (CmdResetHP at their ship's respawn pod) brings them alive.
    protected playerHP[] WithPlayers(string[] session, params (string alias, int team, bool captain)[] others)
    {
        int launch = Array.FindIndex(session, l => l.EndsWith("HostOptions/Launch"));
        Do(session.Take(launch).ToArray());
        var players = others.Select((o, i) => Join(o.alias, 100 + (ulong)i).player).ToArray();
        for (int i = 0; i < others.Length; i++)
            if (others[i].captain) players[i].CmdSendCaptainRequest(players[i].gameObject, others[i].team, 0); else players[i].CmdSendCrewRequest(others[i].team, 0);
        var alive = new playerHP[others.Length];
        void Frame()
        {
            Do("frames 1");
            foreach (var p in GMData.GMDataScript ? GMData.GMDataScript.allPlayers.ToArray() : new playerHP[0])
            {
                int i = Array.FindIndex(others, o => o.alias == p.alias);
                var pod = p.pc.originalHomeShip ? p.pc.originalHomeShip.GetComponent<shipProps>().reconPods.FirstOrDefault() : null;
                if (i < 0 || alive[i] || !pod) continue;
                p.CmdResetHP(pod.transform.TransformPoint(pod.respawnPosition), pod.transform.rotation, pod.sm.gameObject);
                alive[i] = p;
            }
        }
        foreach (var l in session.Skip(launch))
            if (l.StartsWith("frames ")) for (int f = int.Parse(l.Substring(7)); f > 0; f--) Frame(); else Do(l);
        for (int f = 0; f < 1500 && (alive.Contains(null) || errors.Count(e => e.Contains("playerInventory.dropAll")) < others.Length); f++) Frame();
        Xunit.Assert.Equal(others.Length, errors.RemoveAll(e => e.Contains("playerInventory.dropAll"))); // one each, nothing else failed
        return alive;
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
