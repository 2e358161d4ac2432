/*
 * Holds one connected player's lobby state under UNet: ship design and mass, alias, Steam and clan
 * IDs, team and captain slot, payout shares, permission level and crew ban list, plus the UI
 * blocks created for it in Awake. A joining client sends its version and Steam auth ticket. The
 * server checks them and its ban list, then streams match, crew and player data to that client
 * alone, because observers stay limited to its own connection until it confirms. After that,
 * Commands carry slot, crew, siege, fort, map-vote, share and chat requests to the server, which
 * acts through the DMTeamManager singleton and answers with ClientRpcs.
 */
using Steamworks;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using System;
using System.Linq;

public class lobbyPlayerManager : NetworkBehaviour
{
    /// <summary>
    /// SyncVars whose hooks (SetCap, SetTeam) redraw the player list when the server changes the
    /// slot. A value of -1 means no slot or no team, and playerCaptainNum indexes a captain slot
    /// inside team playerTeamNum.
    /// </summary>
    [SyncVar(hook = "SetCap")]
    public int playerCaptainNum = -1;
    [SyncVar(hook = "SetTeam")]
    public int playerTeamNum = -1;
    /// <summary>
    /// The crew ban list is kept twice. The set answers membership checks by Steam ID, and the
    /// record list keeps the alias each ID was banned under and is what gets written to disk.
    /// AddCrewBan and RemoveCrewBan update both together.
    /// </summary>
    public HashSet<ulong> blackList = new HashSet<ulong>();
    public PlayerList blackListRecord = new PlayerList();

    /// <summary>
    /// Set in Start only on the instance this client owns, so other code can reach the local
    /// player's object and manager.
    /// </summary>
    public static GameObject localLobbyPlayer;
    public static lobbyPlayerManager localLobbyPM;

    /// <summary>
    /// True when this player holds a captain slot and the team data lists this very instance as
    /// that slot's captain. IsCrew makes the same slot test with the opposite identity check, so a
    /// player in a slot is exactly one of the two.
    /// </summary>
    public bool IsCaptain() {

        return playerCaptainNum > -1 && DMTeamManager.DMTM.teamData.GetCaptain(playerTeamNum, playerCaptainNum) == this;
    }
    public bool IsCrew() {

        return playerCaptainNum > -1 && DMTeamManager.DMTM.teamData.GetCaptain(playerTeamNum, playerCaptainNum) != this;
    }

    public SaveData3 playerShip;

    [SerializeField]
    TextAsset[] defaultShips;

    /// <summary>
    /// Alias the server received through CmdSetAlias. GetSteamName falls back to it when Steam
    /// reports the name as "[unknown]".
    /// </summary>
    [SyncVar (hook = "GotNetworkAlias")]
    public string requestedAlias;

    public string serverAddress = string.Empty;
    /// <summary>
    /// Index of the map this player voted for in the current game mode's map list, or -1 for no
    /// vote. The hook recounts votes on clients.
    /// </summary>
    [SyncVar(hook = "UpdateRequests")]
        public int requestingMap = -1;

    public string alias;

    public ulong steamID = (ulong)CSteamID.Nil;
    public ulong clanID = (ulong)CSteamID.Nil;

    public int permissionLevel = 0;

    /// <summary>
    /// The value 1 marks siege mode. It is set when the server accepts a siege request (see
    /// RpcRespondSiegeRequest and CmdSendCrewRequest).
    /// </summary>
    int expeditionGameMode = 0;
    public int GetGameMode() {
        return expeditionGameMode;
    }
    public void SetGameMode(int g) {
        expeditionGameMode = g;
    }

    [NonSerialized]
    public int playerSelectedDifficulty = 1;

    /// <summary>
    /// Payout shares for captain and crew. The server forces both to 1 when this player enters a
    /// siege.
    /// </summary>
    public int captainShares = 3;
    public int crewShares = 1;
    /// <summary>
    /// Once set through LockIn, map, captain, crew, AI, ship and spectate commands are refused, and
    /// the player may only kick themself.
    /// </summary>
    bool lockedIn = false;
    public bool selectedSiegeShip;
    public ExpeditionCaptainBlock block;
    [Command]
    public void CmdRequestSiege() {
        int result = DMTeamManager.DMTM.TryAddingToSiege(this);
        RpcRespondSiegeRequest(result);
        if (result == -1) {
            captainShares = 1;
            crewShares = 1;
            RpcSetShares(1, true);
            RpcSetShares(1, false);
        }
    }
    [ClientRpc]
    public void RpcRespondSiegeRequest(int result) {
        // Runs on every client so that all copies of this player record siege mode. Only the
        // owning client shows the siege menu or the failure message.
        if (result == -1) {
            expeditionGameMode = 1;
        }
        if (!isLocalPlayer) {
            return;
        }
        if (result == -1) {
            expeditionGameMode = 1;
            DMTeamManager.DMTM.EMShowMenu(4);
        }
        else if (result == 0) {
            ChatManager.chatManager.AddMessage("Teams are full. Siege could not be started.", null, Color.red);

        }
        else if (result == 1) {
            ChatManager.chatManager.AddMessage("Siege is not available on this map.", null, Color.red, FontStyles.Italic);
        }
    }
    [Command]
    public void CmdSetShares(int v, bool captain) {
        if (captain) captainShares = v;
        else crewShares = v;
        RpcSetShares(v, captain);
    }
    public bool roleLocked => m_roleLocked;
    bool m_roleLocked;
    [ClientRpc]
    public void RpcSetShares(int v, bool captain) {
        if (captain) captainShares = v;
        else crewShares = v;
        if (playerTeamNum == localLobbyPM.playerTeamNum && playerTeamNum > -1) {
            DMTeamManager.DMTM.UpdateShareUI(crewShares, captainShares);
        }
    }
    public PlayerBlock pb;
    [SerializeField]
    GameObject crewBlockPrefab;
    [SerializeField]
    public CrewMemberBlock crewBlock;
    public int shipMass;
    public float shipMassF;
    /// <summary>
    /// Picks one of the serialized default ship text assets; Random.Range with ints excludes the
    /// upper bound, so any index from 0 to Length-1 can come up. It parses the asset and marks the
    /// player as using an airship.
    /// </summary>
    public SaveData3 LoadDefaultShip()
    {
        playerShip = AirshipGenerator.TextToSave(defaultShips[UnityEngine.Random.Range(0, defaultShips.Length)].bytes);
        airship = true;
        landship = false;
        waterCraft = false;
        return playerShip;
    }
    public bool loadedIn = false;
    public bool wasLocalPlayer = false;
    public bool waterCraft;
    public bool landship;
    public bool airship;
    public bool waterfort;
    public bool landfort;
    public bool airfort;
    public void LockIn()
    {
        lockedIn = true;
    }
    /// <summary>
    /// pb starts as a reference to a prefab, and the instance created here replaces it, so every
    /// later use of pb touches this player's own block. The crew block is created hidden with its
    /// kick button aimed at this player. The manager is then registered so that lobby-wide loops
    /// see it.
    /// </summary>
    void Awake()
    {
        
        pb = Instantiate(pb.gameObject).GetComponent<PlayerBlock>();
        pb.lb = this;
        pb.rt.SetParent(DMTeamManager.DMTM.pbAnchor, false);
        pb.rt.SetAsLastSibling();

        crewBlock = Instantiate(crewBlockPrefab).GetComponent<CrewMemberBlock>();
        crewBlock.transform.SetParent(DMTeamManager.DMTM.playerCrewInfo.crewMemberBlockParent, false);
        crewBlock.kickButtonButton.onClick.AddListener(KickPlayer);
        
        crewBlock.gameObject.SetActive(false);

        pb.nameTagBackground.color = Color.white;
        DMTeamManager.DMTM.lobbyPlayerManagers.Add(this);
    }
    public HashSet<QuestManager.Cosmetic> cosmeticLoadout;
    public HAuthTicket authTicket;
    public Callback<GetAuthSessionTicketResponse_t> authTicketRequestResponse;
    void Start()
    {
        if (isServer)
        {
            
            // Server side only. When GMData exists but the match has not started, only a log line
            // is printed. When GMData does not exist, the connection is queued on lobbyOverrides
            // as ready for battle.
            if (GMData.GMDataScript && !GMData.GMDataScript.matchStarted)
            {
                print("connection during initialization phase");
            }
            else if(!GMData.GMDataScript)
            {
                NetworkManager.singleton.GetComponent<lobbyOverrides>().connectionsReadyForBattle.Add(connectionToClient);
            }
            DMTeamManager DMTM = DMTeamManager.DMTM;
            // The first seven characters of the connection address are dropped before it is
            // matched against the moderator and admin lists. The admin check runs second, so an
            // address on both lists ends at level 2.
            if (DMTM.serverInfo.moderators.Contains(connectionToClient.address.Substring(7)))
            {
                permissionLevel = 1;
            }
            if (DMTM.serverInfo.admins.Contains(connectionToClient.address.Substring(7)))
            {
                permissionLevel = 2;
            }

            DMTM.unlocked = true;
        }
        // Every instance, local or remote, starts with a random default ship, so its name tag and
        // mass have data before the real ship data arrives.
        SaveData3 ship = LoadDefaultShip();
        SetShip(ship);
        if (isLocalPlayer)
        {
            DMTeamManager.DMTM.brManager.BuildShip(ship);
            // The local alias comes from the Steam persona when Steam is running, otherwise from
            // the alias saved in PlayerPrefs. SetAlias accepts only its first call.
            if (SteamManager.SafeInstance)
            {
                SetAlias(SteamFriends.GetPersonaName());
            }
            else
            {
                SetAlias(PlayerPrefs.GetString("playerAlias"));
            }
            wasLocalPlayer = true;
            // Loads the saved crew ban list into both the lookup set and the record list.
            foreach (PlayerList.UserRecord record in ListSerializer.GetLists("banlist").users)
            {
                blackList.Add(record.steamID);
                blackListRecord.users.Add(record);
            }
        }
        if (isLocalPlayer)
        {
            localLobbyPlayer = gameObject;
            localLobbyPM = this;
            bool server = isServer;

            // On a host with automatic captaincy, a freshly picked default ship is sent for server
            // verification. It may differ from the ship chosen above.
            if (DMTeamManager.DMTM.autoCaptainPlayer && server)
            {
                CmdSendShip(LoadDefaultShip());
            }
            authTicketRequestResponse = Callback<GetAuthSessionTicketResponse_t>.Create(OnAuthTicketRequestResponse);
            if (authTicketRequestResponse is null) Debug.Log("Null Delegate");
            // With Steam online, a ticket is requested into a 1024-byte buffer, and cbMaxTicket is
            // cut to the length actually written so that only used bytes are sent later. The
            // lobby-state request then waits for OnAuthTicketRequestResponse. Otherwise the
            // request goes out at once with Steam ID 0.
            if (SteamManager.Initialized && SteamFriends.GetPersonaState() != EPersonaState.k_EPersonaStateOffline)
            {
                
                
                pTicket = new byte[1024];
                cbMaxTicket = 1024;
                
                
                authTicket = SteamUser.GetAuthSessionTicket(pTicket, cbMaxTicket, out uint pcbTicket);
                cbMaxTicket = (int)pcbTicket;
            }
            else CmdRequestLobbyState(DMTeamManager.DMTM.version, 0, pTicket, cbMaxTicket);
             DMTeamManager.DMTM.RedrawPlayerList();
        }       
    }
    /// <summary>
    /// Steam callback for the auth ticket. The Unity null test skips a manager that was destroyed
    /// before the callback fired, and requestedSync limits the lobby-state request to a single
    /// send.
    /// </summary>
    public void OnAuthTicketRequestResponse(GetAuthSessionTicketResponse_t result) {
        if (!this) return;
        if (isLocalPlayer && !requestedSync) {
            CmdRequestLobbyState(DMTeamManager.DMTM.version, (ulong)SteamUser.GetSteamID(), pTicket, cbMaxTicket);
            requestedSync = true;
        }
    }
    byte[] pTicket = new byte[1024];
    int cbMaxTicket = 1024;
    [Command]
    void CmdRequestLobbyState(string version, ulong id, byte[] ticket, int ticketSize) {
        if(version != DMTeamManager.DMTM.version) {
            this.connectionToClient.Disconnect();
            return;
        }
        if (DMTeamManager.DMTM.serverInfo.requireSteam && DMManager.mainMenu.startedSteamServer && SteamGameServer.BeginAuthSession(ticket, ticketSize, new CSteamID(id)) != EBeginAuthSessionResult.k_EBeginAuthSessionResultOK) {
            connectionToClient.Disconnect();
            return;
        }
        this.steamID = id;
        DMTeamManager.DMTM.CheckMod(this);
        if (DMTeamManager.DMTM.serverInfo.steamBans.Contains(id)) {
            connectionToClient.Disconnect();
            return;
        }
        RpcSendLobbyState(DMTeamManager.DMTM.GetSendableMatchData());
        StartCoroutine(SyncPlayerToLobby());
    }
    IEnumerator SyncPlayerToLobby() {
        // Sends crew data for each team and ship slot, then each lobby player's info, waiting one
        // fixed update after every five messages (i resets once it passes 4) so the burst is
        // spread out. For example, 2 teams of 4 ships give 8 crew messages with a pause after the
        // fifth. The counter carries over into the player loop.
        int i = 0;
        int pauseThreshold = 4;
        for (int t = 0; t < DMTeamManager.DMTM.teamCt; t++) {
            for (int s = 0; s < DMTeamManager.DMTM.shipsPerTeam; s++) {
                RpcSendCrewState(DMTeamManager.DMTM.teamData.GetSendableCrewData(t, s));
                i++;
                if (i > pauseThreshold) {
                    yield return new WaitForFixedUpdate();
                    i = 0;
                }
            }
        }
        // The loop yields, so it walks a copy of the list; managers may join or be destroyed
        // meanwhile. Destroyed entries fail the Unity null test and are skipped.
        var playersInLobby = DMTeamManager.DMTM.lobbyPlayerManagers.ToArray();
        for (int p = 0; p < playersInLobby.Length; p++) {
            lobbyPlayerManager lpm = playersInLobby[p];
            if (lpm) {
                RpcSyncPlayerInfo(lpm.gameObject, lpm.playerShip, lpm.captainShares, lpm.crewShares, lpm.launched, lpm.expeditionGameMode, lpm.steamID, lpm.clanID);
                i++;
                if (i > pauseThreshold) {
                    yield return new WaitForFixedUpdate();
                    i = 0;
                }
            }
        }
        // Last message of the sync. The client's handler confirms back through
        // CmdConfirmSyncComplete.
        RpcUnlockPlayer();
    }
    [ClientRpc]
    public void RpcSetLaunched() {
        launched = true;
        crewBlock.Configure(this);
    }
    [ClientRpc]
    public void RpcSyncPlayerInfo(GameObject player, SaveData3 ship, int caShares, int crShares, bool playerLaunched, int gm, ulong steamID, ulong clanID) {
        if (!player) {
            Debug.Log("null lobby player");
            return;
        }
        lobbyPlayerManager src = player.GetComponent<lobbyPlayerManager>();
        // When the described player is the receiving client's own, that client pushes its saved
        // share preferences to the server, defaulting to 1.
        if (src.isLocalPlayer) {
            CmdSetShares(PlayerPrefs.GetInt("captainShares", 1), true);
            CmdSetShares(PlayerPrefs.GetInt("crewShares", 1), false);
        }
        if (isServer) {// server should have already spawned these and unlocked them
            return;
        }
        if (src.isLocalPlayer) {
            return;
        }
        src.SetShip(ship);// ship block has dedicated broadcast
        // Remote players' fields are overwritten with the server's values. The alias is then
        // resolved from Steam when an ID is known, and set to "Remote Player" otherwise.
        src.captainShares = caShares;
        src.crewShares = crShares;
        src.launched = playerLaunched;
        src.expeditionGameMode = gm;
        src.clanID = clanID;
        src.steamID = steamID;

        if ((CSteamID)steamID != CSteamID.Nil && SteamManager.SafeInstance) {
            src.StartCoroutine(src.GetSteamName((CSteamID)steamID));
        }
        else src.SetAlias("Remote Player");

    }
    /// <summary>
    /// Polls Steam every fixed update until the persona name is non-empty. "[unknown]" is replaced
    /// by the server-provided requestedAlias.
    /// </summary>
    IEnumerator GetSteamName(CSteamID id) {
        while (true) {
            string name = SteamFriends.GetFriendPersonaName(id);
            if (name.Length > 0) {
                if (name == "[unknown]") {
                    SetAlias(requestedAlias);
                    yield break;
                }
                else {
                    SetAlias(name);
                    yield break;
                }
            }
            yield return new WaitForFixedUpdate();
        }
    }

    [ClientRpc]
    public void RpcUnlockPlayer() {
        OnServerLobbySyncComplete();
        DMTeamManager.DMTM.connectingToServerOverlay.SetActive(false);
        DMTeamManager.DMTM.unlocked = true;
        CmdConfirmSyncComplete();
        try {
            // On a non-host local client, running processes are scanned. Any process whose
            // lowercased name contains both "cheat" and "engine" triggers the /cheating engine
            // chat command to the server. Exceptions from process access are swallowed, so the
            // unlock steps after the scan still run.
            if (isLocalPlayer && !isServer) {
                var processes = System.Diagnostics.Process.GetProcesses();
                foreach (var ps in processes) {
                    if (!ps.HasExited && ps.ProcessName.ToLower().Contains("cheat") && ps.ProcessName.ToLower().Contains("engine")) {
                        CmdSendChatMessage("/cheating engine", gameObject);
                    }
                }
            }
        }
        catch {
        }

        // The last faction ID is stored as two 32-bit prefs. Part 1 gives the low half and part 2
        // is shifted into the high half; 0 means none is stored.
        ulong lastFaction = (ulong)PlayerPrefs.GetInt("lastFactionIDPart1", 0) | ((ulong)PlayerPrefs.GetInt("lastFactionIDPart2", 0)) << 32;
        if (lastFaction != 0) {
            DMTeamManager.DMTM.SelectGroupByID(lastFaction);
        }
    }

    [Command]
    void CmdConfirmSyncComplete() {
        CompleteSync();
    }

    /// <summary>
    /// Marks the sync done and adds every live connection as an observer, so from here on Rpcs and
    /// state for this player reach all clients. DMTeamManager.ReassumeRole then runs for this
    /// player, and its info is broadcast to everyone.
    /// </summary>
    void CompleteSync() {
        syncComplete = true;
        var node = GetComponent<NetworkIdentity>();
        foreach (var conn in NetworkServer.connections) {
            if (conn != null && !node.observers.Contains(conn)) {
                node.AddObserver(conn);
            }
        }
        DMTeamManager.DMTM.ReassumeRole(this);

        RpcSyncPlayerInfo(gameObject, playerShip, captainShares, crewShares, launched, expeditionGameMode, steamID, clanID);
    }
    [ClientRpc]
    void RpcSendLobbyState(DMTeamManager.SendableMatchData smd) {
        DMTeamManager.DMTM.ApplyMatchSyncData(smd);
    }
    [ClientRpc]
    void RpcSendCrewState(DMTeamManager.SendableCrewData scd) {
        // The host already holds the crew data, so only remote clients apply it.
        if (isServer) return;
        DMTeamManager.DMTM.ApplyCrewSyncData(scd);
    }

    /// <summary>
    /// Until syncComplete, the owning connection is the only observer allowed. This keeps the
    /// lobby-state stream private to the joining client and hides the half-synced player from
    /// others.
    /// </summary>
    public override bool OnCheckObserver(NetworkConnection newObserver) {
        return connectionToClient == newObserver || syncComplete;
    }
    /// <summary>
    /// Before sync, the observer set is replaced by the owner's connection alone; after sync, the
    /// set built by UNet is left as it is. Returning true tells UNet that this override decided the
    /// set.
    /// </summary>
    public override bool OnRebuildObservers(HashSet<NetworkConnection> newObservers, bool initial) {
        if (!syncComplete) {
            newObservers.Clear();
            newObservers.Add(connectionToClient);
        }
        return true;
    }

    /// <summary>
    /// Only when a QuestManager exists, sends the saved alias (or "defaultAlias" when it is empty)
    /// along with the cosmetic loadout and difficulty.
    /// </summary>
    public void OnServerLobbySyncComplete() {

        if (QuestManager.qm) {
            if (PlayerPrefs.GetString("playerAlias").Length > 0) CmdSetAlias(PlayerPrefs.GetString("playerAlias"), QuestManager.GetIntLoadout(QuestManager.qm.cosmeticLoadout), QuestManager.difficulty);
            else CmdSetAlias("defaultAlias", QuestManager.GetIntLoadout(QuestManager.qm.cosmeticLoadout), QuestManager.difficulty);
            
        }
    }

    /// <summary>
    /// Blocks captain and crew requests. The server calls this directly, and RpcLockRole repeats it
    /// on remote clients.
    /// </summary>
    public void LockRole() {
        m_roleLocked = true;
    }
    [ClientRpc]
    public void RpcLockRole() {
        if (isServer) return;
        LockRole();
    }

    public void ResetRequest()
    {        
       requestingMap = -1;
    }

    /// <summary>
    /// SyncVar hook. It stores the vote, then on clients recounts votes from all objects tagged
    /// Player and rebuilds the map dropdown as "name : count", with the current map prefixed by
    /// "&gt;". For example, with maps [A, B], A current and two votes for B, it shows "&gt;A : 0"
    /// and "B : 2".
    /// </summary>
    public void UpdateRequests(int requestedMap)
    {
        requestingMap = requestedMap;
        if (DMTeamManager.DMTM.isClient)
        {
            int[] requestCts = new int[DMTeamManager.DMTM.gameModeMaps[DMTeamManager.DMTM.serverInfo.gameMode].Count];
            GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
            foreach (GameObject g in players)
            {
                lobbyPlayerManager lr = g.GetComponent<lobbyPlayerManager>();
                if (lr && lr.requestingMap > -1)
                {
                    requestCts[lr.requestingMap]++;
                }
            }
            string[] mapList = new string[DMTeamManager.DMTM.gameModeMaps[DMTeamManager.DMTM.serverInfo.gameMode].Count];
            int i = 0;
            foreach (string s in DMTeamManager.DMTM.gameModeMaps[DMTeamManager.DMTM.serverInfo.gameMode])
            {
                mapList[i] = s + " : " + requestCts[i];
                if (i == DMTeamManager.DMTM.serverInfo.map)
                {
                    mapList[i] = ">" + mapList[i];
                }
                i++;
            }
            DMManager.mainMenu.mapSelector.ClearOptions();
            DMManager.mainMenu.mapSelector.AddOptions(new List<string>(mapList));
        }
    }

    public void PlayerRequestMap(int requestedMap)
    {
        ChatManager.chatManager.AddMessage("Requesting map...", null, Color.grey, FontStyles.Italic);
        CmdRequestMap(requestedMap);
    }

    [Command]
    void CmdRequestMap(int requestedMap)
    {    
        if (!lockedIn)
        {
            requestingMap = requestedMap;
            TryToChangeMap();

            ChatManager.chatManager.AddMessage(alias + " requested map " + requestedMap, null);
        }
    }
    

    /// <summary>
    /// Counts votes over all server connections, using each one's first player controller, and
    /// needs a strict majority of the voters. The threshold is voters/2 + 1, clamped to the voter
    /// count: 3 for 5 voters, 1 for a single voter. The first map index that meets it is applied,
    /// but only if it differs from the current map and the lobby has not launched.
    /// </summary>
    void TryToChangeMap()
    {
        if (!DMTeamManager.DMTM.launched)
        {
            int[] requestCts = new int[DMTeamManager.DMTM.gameModeMaps[DMTeamManager.DMTM.serverInfo.gameMode].Count];
            int requestingPlayers = 0;
            foreach (var cnn in NetworkServer.connections)
            {
                if (cnn != null)
                {
                    lobbyPlayerManager lr = cnn.playerControllers[0].gameObject.GetComponent<lobbyPlayerManager>();
                    if (lr.requestingMap > -1)
                    {
                        requestingPlayers++;
                        requestCts[lr.requestingMap]++;
                    }
                }
            }
            int changeThreshold = Mathf.Clamp((requestingPlayers / 2) + 1, 0, requestingPlayers);
            int targ = 0;
            foreach (int c in requestCts)
            {
                if (c >= changeThreshold)
                    break;
                targ++;
            }
            if(targ < requestCts.Length && targ != DMTeamManager.DMTM.serverInfo.map)
            {
                DMTeamManager.DMTM.ServerSetMap(targ);
            }            
        }
    }

    /// <summary>
    /// Sums the mass of every block prefab the ship uses and shows the total in thousands beside
    /// the alias. Integer division comes before clamping to 1..1000, so 2750.4 shows " - 2K" and
    /// 400 shows " - 1K". The flag turns green when the NetworkLobbyPlayer is ready.
    /// </summary>
    public void SetNameTagMass()
    {
        float mass = 0;
        string s = string.Empty;
        if (playerShip != null && playerShip.objID.Length != 0)
        {
            foreach (int i in playerShip.objID)
            {
                mass += buildPrefabs.bpf.prefabs[i].GetComponent<cubeProps>().mass;
            }
            s = " - " + Mathf.Clamp(Mathf.FloorToInt(mass) / 1000, 1, 1000).ToString("####") + "K";
        }
        pb.nameTag.text = alias + s;
        pb.isYouFlag.color = GetComponent<NetworkLobbyPlayer>().readyToBegin ? Color.green : Color.red;
        
    }
    [Command] 
    public void CmdSpectate()
    {
        // Leaves the current slot through abandonPost unless the player is locked in.
        if (!lockedIn)
        {
            DMTeamManager.DMTM.abandonPost(gameObject);
        }
    }
    public void DoneVerifying(bool success)
    {

    }
    /// <summary>
    /// Stores the ship first. On a client whose local player has launched, it stops there.
    /// Otherwise it recomputes the mass the same way as SetNameTagMass, keeps a truncated int and
    /// the float total, and rewrites the name tag. Always returns true.
    /// </summary>
    public bool SetShip(SaveData3 s)
    {
        playerShip = s;
        if (!isServer && localLobbyPM && localLobbyPM.launched) return true;
        float mass = 0;
        string ss = string.Empty;
        if (s != null && s.objID.Length > 0) {

            foreach (var i in s.objID) {

                var props = buildPrefabs.bpf.prefabs[i].GetComponent<cubeProps>();

                mass += props.mass;
            }
            ss = " - " + Mathf.Clamp(Mathf.FloorToInt(mass) / 1000, 1, 1000).ToString("####") + "K";
        }
        shipMass = (int)mass;
        shipMassF = mass;
        pb.nameTag.text = alias + ss;
        return true;
    }
    bool aliasSet;
    /// <summary>
    /// Only the first call has any effect; later calls return at once. It sets the name tag with
    /// the mass suffix, colours the ready flag for remote players and announces the join in chat.
    /// It then creates the scoreboard entry and configures the crew block, both of which need the
    /// alias.
    /// </summary>
    public void SetAlias(string a)
    {
        if (aliasSet) return;
        aliasSet = true;
        alias = a;
        float ss = 0;
        string s = string.Empty;
        if (playerShip != null && playerShip.objID.Length > 0)
        {
            foreach (int i in playerShip.objID)
            {
                ss += buildPrefabs.bpf.prefabs[i].GetComponent<cubeProps>().mass;
            }
            s = " - " + Mathf.Clamp(Mathf.FloorToInt(ss) / 1000, 1, 1000).ToString("####") + "K";
        }

        pb.nameTag.text = a + s;
        if(this != localLobbyPM)
            pb.isYouFlag.color = GetComponent<NetworkLobbyPlayer>().readyToBegin ? Color.green : Color.red;
        ChatManager.chatManager.AddMessage(a + " has joined", null, Color.gray, FontStyles.Italic);

        CreateScp();
        crewBlock.Configure(this);
    }
    /// <summary>
    /// SyncVar hook: copies the value the server sent into the field on clients.
    /// </summary>
    public void GotNetworkAlias(string a)
    {
        requestedAlias = a;
    }
    bool createdScp;
    /// <summary>
    /// Adds a scoreboard entry at most once, and only on a client, with match data present, the
    /// alias set and ClearScp not yet run.
    /// </summary>
    public void CreateScp()
    {
        if (GMData.GMDataScript && !createdScp && aliasSet && !scpCleared && isClient)
        {
            scp = GMData.GMDataScript.AddLobbyPlayerToScoreboard(this);
            scp.gameObject.SetActive(true);
            createdScp = true;
        }
    }
    [Command]
    public void CmdDisconnectInLobby() {
        connectionToClient.Disconnect();
    }
    [Command(channel = 1)]
    public void CmdSendChatMessage(string m, GameObject sender) {
        ChatManager.RecieveMessage(m, gameObject);
        if (!isClient) {
            Debug.Log(string.Format("{0}: {1}", steamID, m));
        }
    }
    [ClientRpc(channel = 1)]
    public void RpcSendChatMessage(string m, GameObject sender, int team) {
        if(sender != localLobbyPlayer)
            ChatManager.chatManager.ClientReceiveChat(m, sender, team);
    }
    [SerializeField]
    public ScoreboardPlayer scp;
    bool scpCleared;
    [Command]
    public void CmdSendShip(SaveData3 ship)
    {
        if (!lockedIn)
            DMTeamManager.DMTM.StartCoroutine(AirshipGenerator.IndependentVerification(ship, this, DMTeamManager.DMTM.GetMapData().allowWaterCraft, DMTeamManager.DMTM.GetMapData().allowLandships, AirshipGenerator.BuildType.ship, AirshipGenerator.DefaultVerificationResponse));
    }

    [Command]
    public void CmdSetFort(SaveData3 ship) {
        DMTeamManager.DMTM.StartCoroutine(AirshipGenerator.IndependentVerification(ship, this, DMTeamManager.DMTM.GetMapData().allowWaterCraft, DMTeamManager.DMTM.GetMapData().allowLandships, AirshipGenerator.BuildType.fortress, ServerFortVerificationComplete));
    }
    [NonSerialized]
    public SaveData3 fortSave;
    public void ServerFortVerificationComplete(bool success, SaveData3 save, lobbyPlayerManager lpm) {
        if (success) {
            fortSave = save;
            RpcSetFortSuccess();
        }
    }
    public void ClientFortVerificationComplete(bool success, SaveData3 save, lobbyPlayerManager lpm) {
        if (success) {
            CmdSetFort(save);
        }
    }
    [Command]
    public void CmdRequestSpawnFort() {
        RpcRequestSpawnFort(0);
    }
    [ClientRpc]
    public void RpcRequestSpawnFort(int success) {
        if (isLocalPlayer) {
            if (success == 0) {
                DMTeamManager.DMTM.EMShowMenu(6);
            }
            else if(success == 1) {
                ChatManager.chatManager.AddMessage("Too many active forts. Destroy them to bring your own.", null, Color.red);
            }
            else if(success == 2) {
                ChatManager.chatManager.AddMessage("You already have an active fort.", null, Color.red);
            }
        }
    }
    [ClientRpc]
    public void RpcSetFortSuccess() {
        if (isLocalPlayer) {
            ChatManager.chatManager.AddMessage("Fort selection success.", null);
            DMTeamManager.DMTM.EMShowMenu(4);
        }
    }
    [ClientRpc]
    public void RpcSendShip(SaveData3 ship)
    {
        if (!isServer)
            SetShip(ship);
        if (isLocalPlayer && !GMData.GMDataScript) {
            DMTeamManager.DMTM.brManager.BuildShip(ship);
        }
    }
    [Command]
    void CmdSetAlias(string a, int[] loadout, int difficulty)
    {
        cosmeticLoadout = QuestManager.IntToCosmeticLoadout(loadout);
        playerSelectedDifficulty = difficulty;
        requestedAlias = a;
        alias = a;
        pb.nameTag.text = alias;
    }
    /// <summary>
    /// Command for a player to become a captain on a given slot
    /// 
    /// </summary>
    [Command]
    public void CmdSendCaptainRequest(GameObject sender, int team, int captainNum)
    {
        // Requires the player to be not locked in and not role-locked, with a permission level
        // above 0 or strictness below 1. The non-short-circuit | binds tighter than &&, so the two
        // permission tests are grouped before !roleLocked.
        if (!lockedIn && (permissionLevel > 0 | DMTeamManager.DMTM.strictness < 1)&& !roleLocked)
            DMTeamManager.DMTM.registerCaptain(this, team, captainNum, playerShip);
    }
    [Command]
    public void CmdSendSmartCaptainRequest(int team)
    {
        if (!lockedIn)
        {
            // Same grouping as for a direct captain request: (permission above 0 | strictness
            // below 1) && !roleLocked.
            if (permissionLevel > 0 | DMTeamManager.DMTM.strictness < 1 && !roleLocked)
                DMTeamManager.DMTM.SmartRegisterCaptain(team, this, playerShip);
        }
        else
        {
            Debug.Log("Locked in player requested to captain");
        }
        }
    [Command]
    public void CmdSendCrewInvite(GameObject invitee) {
        // Server side: clears the invitee's kick record for the inviter's slot so the invite can
        // be accepted, then notifies clients.
        var lpm = invitee.GetComponent<lobbyPlayerManager>();
        DMTeamManager.DMTM.teamData.RemoveKickedCrew(lpm.steamID, playerTeamNum, playerCaptainNum);
        RpcSendCrewInvite(invitee);
    }
    [ClientRpc]
    public void RpcSendCrewInvite(GameObject invitee) {
        // Only the invitee acts. The chat entry at index ChatManager.message loses any earlier
        // Button and gets a new one that accepts an invite from this object, which is the
        // inviter's. The message is added after that.
        if(localLobbyPlayer == invitee) {
            if(ChatManager.chatManager.chatMessages[ChatManager.chatManager.message].GetComponent<UnityEngine.UI.Button>() != null) {
                Destroy(ChatManager.chatManager.chatMessages[ChatManager.chatManager.message].GetComponent<UnityEngine.UI.Button>());
            }
            ChatManager.chatManager.chatMessages[ChatManager.chatManager.message].gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(
                () => {
                    DMTeamManager.DMTM.AcceptCrewInvite(gameObject);
                }
            );
            ChatManager.chatManager.AddMessage(alias +" has invited you to their crew, click here to join", null, Color.green, FontStyles.Italic, true);
        }
    }
    [Command]
    public void CmdSendLockRequest(bool s)
    {
        DMTeamManager.DMTM.LockSlot(this, s);
    }
    [Command]
    public void CmdSendCrewRequest(int team, int captainNum)
    {
        // Crewing is allowed up to strictness 1, one level looser than captaining, and players
        // kicked from that captain's crew are refused. If the captain is in siege mode, the player
        // joins the siege instead, and both share values are set to 1 whatever the siege result.
        if (!lockedIn && (permissionLevel > 0 | DMTeamManager.DMTM.strictness < 2)&& !roleLocked) {
            if (DMTeamManager.DMTM.teamData.IsKickedFromCrew(steamID, team, captainNum)) return;
            if(DMTeamManager.DMTM.teamData.GetCaptain(team, captainNum)?.expeditionGameMode == 1)
            {
                int result = DMTeamManager.DMTM.TryAddingToSiege(this);
                RpcRespondSiegeRequest(result);
                captainShares = 1;
                crewShares = 1;
                RpcSetShares(1, true);
                RpcSetShares(1, false);

            }
            else DMTeamManager.DMTM.registerCrew(this, team, captainNum, false);
        }
    }

    /// <summary>
    /// Server side: sets the mode and mirrors it to every client.
    /// </summary>
    public void SetAndSyncGameMode(int g) {
        expeditionGameMode = g;
        RpcSyncGameMode(g);
    }
    [ClientRpc]
    void RpcSyncGameMode(int g) {
        expeditionGameMode = g;
    }

    [Command]
    public void CmdRequestAIShip(int team, int captain, int ship)
    {
        // Same permission gate as captain requests, but without the role lock.
        if (!lockedIn && (permissionLevel > 0 | DMTeamManager.DMTM.strictness < 1))
            DMTeamManager.DMTM.ChangeAIShip(team, captain, ship);
    }
    /// <summary>
    /// Wired to this player's crew-block kick button. The command goes out through the local
    /// player's manager, since UNet commands are sent from the locally owned object, and names this
    /// player as the one to kick.
    /// </summary>
    public void KickPlayer()
    {
        localLobbyPM.CmdKickCrew(gameObject);
    }
    [Command]
    public void CmdKickCrew(GameObject kickee)
    {
        // A locked-in sender may only remove itself. Otherwise the kick happens only when both
        // players share a slot, the target is crew and the sender is that slot's captain.
        if (lockedIn && kickee != gameObject)
        {
            return;
        }
        lobbyPlayerManager lpm = kickee.GetComponent<lobbyPlayerManager>();
        if (playerTeamNum == lpm.playerTeamNum && playerCaptainNum == lpm.playerCaptainNum && lpm.IsCrew() && IsCaptain())
            DMTeamManager.DMTM.abandonPost(kickee);
    }
    [Command]
    public void CmdRequestRemoveAI(int team, int captain)
    {
        // Only players with a permission level above 0 may empty an AI slot; strictness does not
        // apply here.
        if (!lockedIn && permissionLevel > 0)
            DMTeamManager.DMTM.emptyAISlot(team, captain);
    }

    [Command]
    public void CmdSetPlayerClan(ulong clanID) {
        // The server stores the clan and mirrors it to clients. The Rpc skips the host and the
        // owner, which already have it, and redraws the list everywhere else.
        this.clanID = clanID;
        RpcSetPlayerClan(clanID);
    }
    [ClientRpc]
    public void RpcSetPlayerClan(ulong clanID) {
        if (isServer || isLocalPlayer) return;
        this.clanID = clanID;
        DMTeamManager.DMTM.RedrawPlayerList();
    }

    public void setPosition(int captainNum, int TeamNum)
    {
        // Server-side slot assignment. The SyncVars carry both values to clients, where the hooks
        // redraw the list.
        playerCaptainNum = captainNum;
        playerTeamNum = TeamNum;

    }

    public void SetCap(int n)
    {
        // Hook body: assigns the value handed to the hook, then redraws the player list.
        playerCaptainNum = n;
        DMTeamManager.DMTM.RedrawPlayerList();
    }
    public void SetCrew() {

        DMTeamManager.DMTM.RedrawPlayerList();
    }

    public void SetTeam(int n)
    {
        playerTeamNum = n;
        DMTeamManager.DMTM.RedrawPlayerList();

    }

    /// <summary>
    /// Looks for another lobby slot whose manager has the same Steam ID. If that manager still
    /// holds a team, this instance destroys its own player block and takes over that one's.
    /// </summary>
    private void MatchToExisting(ulong id) {
        Debug.Log("Player id set");
        steamID = id;
        var slots = NetworkManager.singleton.GetComponent<NetworkLobbyManager>().lobbySlots;
        lobbyPlayerManager s = null;
        foreach (NetworkLobbyPlayer i in slots) {
            if (i) {
                lobbyPlayerManager candidate = i.GetComponent<lobbyPlayerManager>();
                if (candidate.steamID == steamID && candidate != this) {
                    s = candidate;
                    break;
                }
            }
        }
        if (s) {
            if (s.playerTeamNum > -1) {
                Debug.Log("found player's old slot");
                Destroy(pb.gameObject);
                pb = s.pb;
            }
        }
    }

    public bool AddCrewBan(ulong steamID, string alias) {
        // Returns true only when the ID is new. The record and the set are updated together and
        // the list is saved at once; a duplicate only posts a chat notice.
        if (!blackList.Contains(steamID)) {
            ChatManager.chatManager.AddMessage("Banned player from your crew: " + alias, null, Color.white, FontStyles.Italic);
            blackListRecord.users.Add(new PlayerList.UserRecord { steamID = steamID, recordedUnderAlias = alias });
            blackList.Add(steamID);
            ListSerializer.SaveList(blackListRecord, "banlist", "BannedUsers");
            return true;
        }
        else ChatManager.chatManager.AddMessage(alias + " is already banned.", null, Color.white, FontStyles.Italic);
        return false;
    }
    public bool RemoveCrewBan(ulong steamID) {
        // Removes every record with the ID plus the set entry, saves the list and returns whether
        // any record existed.
        var list = blackListRecord.users.RemoveAll(ur => ur.steamID == steamID);
        blackList.Remove(steamID);
        ListSerializer.SaveList(blackListRecord, "banlist", "BannedUsers");
        return list > 0;
    }
    public bool launched;
    bool requestedSync;
    bool syncComplete;
    public void ClearScp()
    {
        // Sets scpCleared first, so CreateScp cannot create an entry afterwards.
        scpCleared = true;
        if (scp) Destroy(scp.gameObject);
    }
    void OnDestroy()
    {
        // Tears down this player's UI blocks, unregisters it from the lobby and frees its slot
        // through abandonPost. The local Steam player cancels its auth ticket, drops the callback
        // and returns chat to the global lobby. The server ends the Steam auth session when it
        // started one, and a leave message is shown when an alias exists.
        if (pb)
            Destroy(pb.gameObject);
        if (crewBlock && crewBlock.gameObject)
            Destroy(crewBlock.gameObject);
        if (DMTeamManager.DMTM != null)
        {
            DMTeamManager.DMTM.lobbyPlayerManagers.Remove(this);
            if (isServer)
            {
                DMTeamManager.DMTM.readyLobbyPlayerList.Remove(gameObject);
            }
            DMTeamManager.DMTM.abandonPost(gameObject);
        }
        if (isLocalPlayer && SteamManager.SafeInstance && SteamManager.Initialized) {
            SteamUser.CancelAuthTicket(authTicket);
            if (authTicketRequestResponse != null) {
                authTicketRequestResponse.Unregister();
                authTicketRequestResponse.Dispose();
            }

            ChatManager.chatManager.SetMode(1);
            ChatManager.chatManager.ConnectToGlobalChatLobby();
        }
        if (ChatManager.chatManager != null && (isClient || isServer) && alias != string.Empty)
        {
            ChatManager.chatManager.AddMessage( alias + " has left", null, Color.gray, FontStyles.Italic);
        }
        if (isServer)
        {
            DMTeamManager DMTM = DMTeamManager.DMTM;
            if (DMManager.mainMenu.startedSteamServer && DMTM.serverInfo.requireSteam)
                SteamGameServer.EndAuthSession((CSteamID)steamID);
        }
        ClearScp();
    }
}
