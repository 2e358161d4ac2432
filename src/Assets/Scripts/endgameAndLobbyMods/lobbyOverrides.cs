/*
 * Customises the UNET lobby manager. It caps lobby slots, turns away full servers and banned
 * addresses, and swaps the client's scene-change handler for one that only logs. On disconnect the
 * server tears down the leaving player's ships and rebalances AI gunners. Players reach
 * DMTeamManager.readyPlayer once both their scene is loaded and their connection is ready. If the
 * host is lost in expedition mode, TryRehost makes the local client a new host, and OnStartClient
 * then rebinds every connection to the local player.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Steamworks;
using TMPro;

public class lobbyOverrides : NetworkLobbyManager
{
    /// <summary>
    /// Left empty, so the base class's handling when every lobby player is ready does not run.
    /// </summary>
    public override void OnLobbyServerPlayersReady()
    {
    }

    /// <summary>
    /// Set once the scene handler has been replaced, so ReplaceSceneSwapMessage does its work at
    /// most once per manager.
    /// </summary>
    private bool swappedMessages = false;

    /// <summary>
    /// Connections seen as ready: added in OnServerReady while rehosting and in OnStartClient,
    /// removed in OnServerDisconnect.
    /// </summary>
    public HashSet<NetworkConnection> connectionsReadyForBattle = new HashSet<NetworkConnection>();

    public bool dontRehost = false;

    /// <summary>
    /// Follows the base lobby add-player flow with its own slot search: first the per-connection
    /// limit, then a free slot, then the lobby player object.
    /// </summary>
    public override void OnServerAddPlayer(NetworkConnection conn, short playerControllerId)
    {
        int numberOfPlayersOnThisMap = 0;

        Scene scene = SceneManager.GetSceneAt(0);

        string sceneName = scene.name;

        numberOfPlayersOnThisMap = 0;

        // Counts only valid controllers; e.g. with maxPlayersPerConnection set to 1, a connection
        // that already has one valid player is refused.
        for (int i = 0; i < conn.playerControllers.Count; i++)
        {
            if (conn.playerControllers[i].IsValid)
            {
                numberOfPlayersOnThisMap += 1;
            }
        }

        if (numberOfPlayersOnThisMap >= maxPlayersPerConnection)
        {
            if (LogFilter.logWarn) { Debug.LogWarning("NetworkLobbyManager no more players for this connection."); }

            EmptyMessage emptyMessage = new EmptyMessage();
            conn.Send(MsgType.LobbyAddPlayerFailed, emptyMessage);

            return;
        }

        byte slot = FindSlot();

        // 255 is what FindSlot returns when every slot below maxPlayers is taken.
        if (slot == 255)
        {
            if (LogFilter.logWarn) { Debug.LogWarning("NetworkLobbyManager no space for more players"); }

            EmptyMessage emptyMessage = new EmptyMessage();
            conn.Send(MsgType.LobbyAddPlayerFailed, emptyMessage);

            return;
        }

        GameObject gameObject = OnLobbyServerCreateLobbyPlayer(conn, playerControllerId);

        if (gameObject == null)
        {
            gameObject = (GameObject)Instantiate(lobbyPlayerPrefab.gameObject, Vector3.zero, Quaternion.identity);
        }

        NetworkLobbyPlayer nlp = gameObject.GetComponent<NetworkLobbyPlayer>();
        nlp.slot = slot;
        // Recording the player in lobbySlots is what makes FindSlot skip this index for the next
        // join.
        lobbySlots[slot] = nlp;

        NetworkServer.AddPlayerForConnection(conn, gameObject, playerControllerId);
    }

    /// <summary>
    /// Linear scan that returns the lowest empty index below maxPlayers; e.g. with slots 0 and 2
    /// filled and 1 empty, it returns 1.
    /// </summary>
    private byte FindSlot()
    {
        for (byte i = 0; i < maxPlayers; i += 1)
        {
            if (lobbySlots[i] == null)
            {
                return i;
            }
        }
        return 255;
    }

    public override void OnLobbyStartClient(NetworkClient lobbyClient)
    {
        base.OnLobbyStartClient(lobbyClient);

        ReplaceSceneSwapMessage();
    }

    private void ReplaceSceneSwapMessage()
    {
        if (swappedMessages)
        {
            return;
        }

        swappedMessages = true;

        NetworkMessageDelegate action;

        // The current Scene handler is fetched before it is unregistered, since it can no longer
        // be looked up afterwards.
        client.handlers.TryGetValue(MsgType.Scene, out action);

        if (action != null)
        {
            // Keeps any handler DMTeamManager already holds instead of overwriting it.
            if (DMTeamManager.DMTM.sceneChangeMessage == null)
            {
                DMTeamManager.DMTM.sceneChangeMessage = action;
            }
        }
        else
        {
            Debug.Log("did not find function");
        }

        client.UnregisterHandler(MsgType.Scene);
        // From here on, Scene messages from the server reach OnServerSceneChangeRequest, which
        // only logs, instead of the stored handler.
        client.RegisterHandler(MsgType.Scene, new NetworkMessageDelegate(OnServerSceneChangeRequest));
    }

    public void OnServerSceneChangeRequest(NetworkMessage Msg)
    {
        Debug.Log("server requested scene change");
    }

    public override void OnLobbyStartServer()
    {
        base.OnLobbyStartServer();

        NetworkServer.RegisterHandler(103, new NetworkMessageDelegate(DMTeamManager.OnRequestLobbyState));
        NetworkServer.RegisterHandler(104, new NetworkMessageDelegate(DMTeamManager.OnReceiveLobbyState));
        NetworkServer.RegisterHandler(108, new NetworkMessageDelegate(DMTeamManager.OnReceiveLobbySize));
    }

    /// <summary>
    /// Game cleanup runs before the base call, while the connection's player object can still be
    /// read.
    /// </summary>
    public override void OnServerDisconnect(NetworkConnection conn)
    {
        connectionsReadyForBattle.Remove(conn);

        // Cleanup applies only when the first player controller carries playerHP, and that player
        // is then marked permaDead.
        if (GMData.GMDataScript && conn.playerControllers.Count > 0 && conn.playerControllers[0].gameObject.GetComponent<playerHP>())
        {
            playerHP myHP = conn.playerControllers[0].gameObject.GetComponent<playerHP>();

            myHP.permaDead = true;

            bool rightMode = (GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition || GMData.GMDataScript.GameMode == GameModesData.GameModes.battlefield);

            if (rightMode)
            {
                shipManager homeShip = myHP.pc.originalHomeShip;

                if (homeShip && myHP.team > -1)
                {
                    // Counts living teammates other than the leaver; e.g. 3 living including the
                    // leaver gives 2, so one AI gunner is added, while 1 gives 0 and two are
                    // removed.
                    int alivePlayersOnTeam = GMData.GMDataScript.teamData[myHP.team].livingPlayers.Count;

                    if (GMData.GMDataScript.teamData[myHP.team].livingPlayers.Contains(myHP))
                    {
                        alivePlayersOnTeam--;
                    }

                    if (alivePlayersOnTeam <= 0)
                    {
                        homeShip.RemoveAIGunner();
                        homeShip.RemoveAIGunner();
                    }
                    else
                    {
                        homeShip.AddAIGunner();
                    }
                }
            }

            if (GMData.GMDataScript.allAirships != null)
            {
                // Iterates a copy, so the loop is unaffected if the calls below change
                // allAirships.
                List<shipManager> allAirshipsInCaseOfListChange = new List<shipManager>(GMData.GMDataScript.allAirships);

                bool foundAirshipToCleanup = false;

                foreach (shipManager airship in allAirshipsInCaseOfListChange)
                {
                    if (airship)
                    {
                        // A fortress this player created is destroyed outright; because of the
                        // else branch, such a fortress is never also handled as a piloted ship.
                        if (airship.playerFortress && airship.originalCreator == myHP.steamId)
                        {
                            damageManager.DestroyShip(airship, true);
                        }
                        else if (airship.pilot == myHP.gameObject)
                        {
                            foundAirshipToCleanup = true;

                            // a client can keep ownership of the airship, so release its authority
                            if (airship.GetComponent<NetworkIdentity>().clientAuthorityOwner != null)
                            {
                                airship.GetComponent<NetworkIdentity>().RemoveClientAuthority(conn);
                            }

                            // reset inputs
                            if (!airship.isAI)
                            {
                                airship.vTurn = 0;
                                airship.fThrust = 0;
                                airship.uLift = 0;
                                airship.fireAft = false;
                                airship.fireForward = false;
                                airship.firePort = false;
                                airship.fireStarboard = false;
                            }

                            airship.pilot = null;

                            if (rightMode)
                            {
                                // Team and order changes follow only when a new owner is found and
                                // the ship is not AI.
                                if (AirshipGenerator.FindNewAirshipOwner(airship, myHP.gameObject) && !airship.isAI)
                                {
                                    if (GMData.GMDataScript.md.ffa && GMData.GMDataScript.md.lockLastTeam == true)
                                    {
                                        // Checked after FindNewAirshipOwner: the ship moves to the
                                        // last team index if it still has no pilot, if the leaver
                                        // had no team, or if the leaver was alone on it.
                                        if (!airship.pilot || myHP.team < 0 || GMData.GMDataScript.teamData[myHP.team].playersOnTeam == 1)
                                        {
                                            GMData.GMDataScript.ChangeShipTeam(airship, GMData.GMDataScript.teamData.Length - 1, airship.team);
                                        }
                                    }

                                    // Orders are set on the server and sent to clients by RPC, so
                                    // both sides agree.
                                    airship.crewOrders = shipManager.CrewOrders.standDown;
                                    airship.RpcSyncOrders((int)shipManager.CrewOrders.standDown);
                                }
                            }
                        }
                    }
                }

                if (foundAirshipToCleanup)
                {
                    GMData.GMDataScript.TryCleaningUpAirships();
                }

                // Runs for every leaving player with playerHP, whether or not a piloted ship was
                // found.
                GMData.GMDataScript.CleanUpAbandonedAirships(myHP);

                if (rightMode)
                {
                    List<shipManager> airshipsThatMightBecomeNull = new List<shipManager>(GMData.GMDataScript.allAirships);

                    foreach (shipManager airship in airshipsThatMightBecomeNull)
                    {
                        if (airship != null)
                        {
                            // Removes only unpiloted ships whose IsDone is true; player fortresses
                            // are kept here.
                            if (airship.pilot == null && airship.IsDone() && !airship.playerFortress)
                            {
                                damageManager.DestroyShip(airship, true);
                            }
                        }
                    }
                }
            }
        }

        base.OnServerDisconnect(conn);
    }

    public override void OnServerConnect(NetworkConnection conn)
    {
        // A full server drops the new connection before any ban check or slot update.
        if (numPlayers >= maxPlayers)
        {
            conn.Disconnect();
            return;
        }

        // The address is compared without its first seven characters; moderators and admins are
        // let in even when that address is banned.
        if (DMTeamManager.DMTM.serverInfo.ipBans.Contains(conn.address.Substring(7)) && !DMTeamManager.DMTM.serverInfo.moderators.Contains(conn.address.Substring(7)) && !DMTeamManager.DMTM.serverInfo.admins.Contains(conn.address.Substring(7)))
        {
            conn.Disconnect();
            return;
        }

        for (int i = 0; i < lobbySlots.Length; i += 1)
        {
            if (lobbySlots[i])
            {
                // Marks each occupied lobby slot dirty so its state is sent again, letting the
                // newcomer receive the players already present.
                lobbySlots[i].SetDirtyBit(1u);
            }
        }
    }

    public override void OnLobbyClientEnter()
    {
        base.OnLobbyClientEnter();

        ChatManager.chatManager.SetMode(0);
    }

    public void CheckIfReady(NetworkLobbyPlayer nlp)
    {
    }

    public override void OnLobbyStopHost()
    {
        base.OnLobbyStopHost();
    }

    public override void OnServerReady(NetworkConnection conn)
    {
        base.OnServerReady(conn);

        // During a rehost, every connection that reports ready joins connectionsReadyForBattle.
        if (rehosting)
        {
            Debug.Log("player ready");

            connectionsReadyForBattle.Add(conn);
        }

        // Covers a connection that becomes ready after its game player was created;
        // OnLobbyServerSceneLoadedForPlayer covers one that was already ready.
        if(DMTeamManager.DMTM.launched && conn.playerControllers != null && conn.playerControllers.Count > 0 && conn.playerControllers[0].gameObject.GetComponent<commands>())
        {
            DMTeamManager.DMTM.readyPlayer(conn.playerControllers[0].gameObject, conn.playerControllers[0].gameObject.GetComponent<commands>().lpm.gameObject);
        }
    }

    public override bool OnLobbyServerSceneLoadedForPlayer(GameObject lobbyPlayer, GameObject gamePlayer)
    {
        bool loaded = base.OnLobbyServerSceneLoadedForPlayer(lobbyPlayer, gamePlayer);

        if (loaded)
        {
            // Links commands.lpm first; OnServerReady later reads it to find the lobby player it
            // passes to readyPlayer.
            gamePlayer.GetComponent<commands>().lpm = lobbyPlayer.GetComponent<lobbyPlayerManager>();

            if (lobbyPlayer.GetComponent<lobbyPlayerManager>().connectionToClient.isReady)
            {
                DMTeamManager.DMTM.readyPlayer(gamePlayer, lobbyPlayer);
            }
        }

        return loaded;
    }

    public override void OnLobbyServerSceneChanged(string sceneName)
    {
        // A deathmatch scene loaded with no players marks a server-only game and starts the match
        // at once.
        if (sceneName == "deathmatch" && NetworkManager.singleton.numPlayers == 0)
        {
            DMTeamManager.serverOnlyGame = true;

            GMData.GMDataScript.matchStarted = true;

            if (!DMTeamManager.DMTM.isServer)
            {
                DMManager.mainMenu.allUIObjects.gameObject.SetActive(false);
            }
        }
    }

    public override void OnLobbyClientSceneChanged(NetworkConnection conn)
    {
        base.OnLobbyClientSceneChanged(conn);

        if (SceneManager.GetActiveScene().name == "deathmatch")
        {
            DMManager.mainMenu.allUIObjects.gameObject.SetActive(false);
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        if (DMManager.mainMenu.serverBrowser.hostPublic && SteamManager.Initialized && DMManager.mainMenu.startedSteamServer)
        {
            SteamGameServer.LogOff();

            GameServer.Shutdown();
        }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();

        Debug.Log("Client Stopped");
    }

    public override void OnLobbyClientDisconnect(NetworkConnection conn)
    {
        Debug.Log("lobby dc");
        base.OnLobbyClientDisconnect(conn); 

        ChatManager.chatManager.SetMode(1);
    }

    public override void OnStartServer()
    {
        Debug.Log("server started");

        base.OnStartServer();
    }

    private bool rehosting = false;

    /// <summary>
    /// Exits early, in order, when rehosting is disabled, when the reconnect is not completed, when
    /// a server is already active, or when the mode is not expedition.
    /// </summary>
    public override void TryRehost()
    {
        Debug.Log("Try rehost");

        if (dontRehost)
        {
            return;
        }

        if (!playercontrol.localPC || !playercontrol.localPC.cmds.reconnectCompleted)
        {
            // Without a local player or a finished reconnect, the lobby scene is unloaded and all
            // clients are shut down.
            DMManager.mainMenu.unloadLobbyScene();

            NetworkClient.ShutdownAll();
            
            Debug.Log("out 1");

            return;
        }

        if (NetworkServer.active)
        {
            Debug.Log("out 2");

            return;
        }

        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
        {
            // Setting dontRehost makes every later call return at the first check.
            dontRehost = true;
            DMManager.mainMenu.toHangar();

            Debug.Log("out 3");

            return;
        }

        Debug.Log("becoming host " + client.connection.connectionId.ToString());

        // Lets OnServerReady collect reconnecting connections into connectionsReadyForBattle.
        rehosting = true;

        NetworkServer.Configure(connectionConfig, maxConnections);

        if (migrationManager.BecomeNewHost(7777))
        {
            Debug.Log("host successful");

            UI_HUDManager.HUDCanvas.QuestCompletePopup("Server Connection Lost", "Private session launched!", "");

            // A copy again, so the loop is unaffected if destroying ships changes allAirships.
            List<shipManager> airshipsWeCanKeep = new List<shipManager>(GMData.GMDataScript.allAirships);

            foreach (shipManager airship in airshipsWeCanKeep)
            {
                if (airship)
                {
                    // AI, server-distributed or specially marked ships survive the transition and
                    // get a new owner; every other ship is destroyed.
                    if (airship.isAI || airship.serverDistributed || airship.dontDespawnForSoloTransition)
                    {
                        if (!airship.cleanedUp && !airship.gameObject.activeSelf)
                        {
                            airship.gameObject.SetActive(true);
                        }

                        AirshipGenerator.FindNewAirshipOwner(airship, null);
                    }
                    else
                    {
                        damageManager.DestroyShip(airship, true);
                    }
                }
            }
        }
        else
        {
            DMManager.mainMenu.toHangar();
        }
    }

    public override void OnStartClient(NetworkClient lobbyClient)
    {
        base.OnStartClient(lobbyClient);

        // Runs only on a client that is also an active server with game data, as after a
        // successful TryRehost.
        if (NetworkServer.active && GMData.GMDataScript)
        {
            foreach (NetworkConnection conn in NetworkServer.connections)
            {
                if (conn != null)
                {
                    // Player controller 0 of every connection is replaced with the local player's
                    // object.
                    NetworkServer.ReplacePlayerForConnection(conn, playercontrol.localPC.gameObject, 0);
                }
            }

            NetworkConnection nc = lobbyClient.connection.playerControllers[0].gameObject.GetComponent<NetworkIdentity>().connectionToClient;

            connectionsReadyForBattle.Add(nc);

            playercontrol.localPC.cmds.onlyThisUser.GetComponent<NetworkIdentitySolo>().parent = nc;

            foreach(KeyValuePair<NetworkInstanceId, NetworkIdentity> ni in NetworkServer.objects)
            {
                if(ni.Value != null)
                {
                    // Adds that connection as an observer of every spawned object, so all of them
                    // are visible to the host's own client.
                    ni.Value.AddObserver(nc);
                }
            }
            
            // Destroys every other player's object, iterating over a copy of allPlayers.
            foreach (playerHP playerHP in new List<playerHP>(GMData.GMDataScript.allPlayers))
            {
                if (!playerHP.isLocalPlayer)
                {
                    Destroy(playerHP.gameObject);
                }
            }
        }
    }

    public override void OnClientDisconnect(NetworkConnection conn)
    {
        Debug.Log("Client DC");

        ChatManager.chatManager.ClearLobbyGameServer();

        // Only when not hosting: in the lobby scene the lobby is unloaded, and in deathmatch the
        // player is sent to the hangar.
        if (SceneManager.GetActiveScene().name == "multiplayerLobby" & !NetworkServer.active)
        {
            DMManager.mainMenu.unloadLobbyScene();
        }
        else
        {
            if (SceneManager.GetActiveScene().name == "deathmatch" & !NetworkServer.active)
            {
                DMManager.mainMenu.toHangar();
            }
        }

        base.OnClientDisconnect(conn);
    }

    public override void OnMissingNetworkObject(NetworkInstanceId netID)
    {
        // Asks the server to resend the missing object through a ship update command, but only if
        // a local player exists.
        if (playercontrol.localPC)
        {
            playercontrol.localPC.cmds.CmdRequestShipUpdate(netID);
        }
    }
}
