/*
 * Runs the multiplayer lobby as a grid of teams by captain slots. Each slot holds a captain, a
 * crew set, a privacy flag and the captain's ship, and team and global mass are summed from part
 * prefabs. Server methods validate a request, change the nested TeamData and mirror the change to
 * clients through ClientRpc calls, which clients apply with the ForClient helpers. A joining
 * client fills its grid from SendableMatchData and SendableCrewData snapshots and ignores position
 * RPCs until gotMatchSyncData is set. Mutators only flag a redraw, which LateUpdate performs once
 * per frame. At launch, positions are archived by Steam ID and ready players are handed to the
 * match.
 */
using System.Linq;
using Steamworks;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Net;
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.IO;
using TMPro;

public class DMTeamManager : NetworkBehaviour
{
    /// <summary>
    /// Static instance assigned in Awake. TeamData methods call back into it for menus and share
    /// text, so it must be set before any TeamData call that touches the UI.
    /// </summary>
    public static DMTeamManager DMTM;
    /// <summary>
    /// Snapshot of match settings sent to a joining client; ApplyMatchSyncData consumes it on the
    /// receiving side.
    /// </summary>
    [Serializable]
    public class SendableMatchData{
        public int gm;
        public int map;
        public ulong lobbyID;
        public int maxMass;
        public bool inProgress;
        public int numberOfTeams;
        public int numberOfCaptainsPerTeam;
        public int maxPartCount;
        public string serverName;
        public bool pvp;
    }
    /// <summary>
    /// Builds the snapshot from serverInfo plus live state. inProgress comes from launched, and the
    /// team layout comes from teamCt and shipsPerTeam rather than from the saved settings.
    /// </summary>
    public SendableMatchData GetSendableMatchData()
    {
        ServerInfo i = serverInfo;
        return new SendableMatchData
        {
            gm = i.gameMode,
            map = i.map,
            maxMass = i.maxMass,
            inProgress = launched,
            lobbyID = (ulong)DMManager.mainMenu.serverBrowser.mylobbyID,
            numberOfTeams = teamCt,
            numberOfCaptainsPerTeam = shipsPerTeam,
            maxPartCount = i.maxPartCount,
            serverName = i.name,
            pvp = i.pvp
        };
    }
    /// <summary>
    /// Snapshot of one slot: t is the team index, c the captain slot index, and crew holds the
    /// member objects, which can include the captain.
    /// </summary>
    [Serializable]
    public class SendableCrewData{
        public int t;
        public int c;
        public GameObject captain;
        public GameObject[] crew;
        public bool locked;
        public SaveData3 ship;
        public bool isAI;
    }
    /// <summary>
    /// Model of every slot, indexed as teams[team].crews[captain]; an out-of-range team or captain
    /// throws everywhere except PromoteCaptain. teamMass and globalMass are running sums that only
    /// SwapShip and RemoveShip adjust, so every ship change has to go through SwapShip for the
    /// totals to stay correct.
    /// </summary>
    [Serializable]
    public class TeamData{
        [SerializeField]
        Team[] teams;
        [SerializeField]
        int teamCt;
        [SerializeField]
        int captainCt;
        [SerializeField]
        float globalMass;

        /// <summary>
        /// An AI captain is sent as null, so the receiving client takes the ship-only branch in
        /// ApplyCrewSyncData instead of registering the AI object as a human captain.
        /// </summary>
        public SendableCrewData GetSendableCrewData(int i, int j)
        {
            var o = new SendableCrewData
            {
                t = i,
                c = j,
                captain = GetCaptain(i, j)?.gameObject,
                isAI = teams[i].crews[j].isAI,
                crew = GetCrew(i, j).Select(m => m.gameObject).ToArray(),
                locked = teams[i].crews[j].isLocked,
                ship = GetShip(i, j)
            };
            if (o.isAI)
            {
                o.captain = null;
            }
            return o;
        }
        /// <summary>
        /// Allocates teamCt teams with shipsOnTeam empty crews each, and masses start at zero.
        /// Constructing a new TeamData therefore discards every position and mass total.
        /// </summary>
        public TeamData(int teamCt, int shipsOnTeam){
            this.teamCt = teamCt;
            this.captainCt = shipsOnTeam;
            teams = new Team[teamCt];
            for(int i = 0; i < teamCt; i++){
                teams[i] = new Team(captainCt);
            }
        }
        /// <summary>
        /// Kick lists are per slot and keyed by Steam ID. Being HashSets, repeated adds or removals
        /// of the same ID change nothing. Reset clears the list when the crew empties.
        /// </summary>
        public void AddKickedCrew(ulong id, int team, int captain)
        {
            teams[team].crews[captain].kickedMembers.Add(id);
        }
        public void RemoveKickedCrew(ulong id, int team, int captain)
        {
            teams[team].crews[captain].kickedMembers.Remove(id);
        }
        public bool IsKickedFromCrew(ulong id, int team, int captain)
        {
            return teams[team].crews[captain].kickedMembers.Contains(id);
        }
        [Serializable]
        class Team{
            /// <summary>
            /// Sum of the flagship masses of this team's slots, kept by SwapShip and RemoveShip.
            /// </summary>
            public float teamMass;
            public Crew[] crews;
            public Team(int captainsOnTeam){
                this.crews = new Crew[captainsOnTeam];
                for(int i = 0; i < captainsOnTeam; i++){
                    crews[i] = new Crew();
                }
            }
        }
        /// <summary>
        /// One captain slot. crewCount mirrors the size of members and only changes when the set
        /// really gains or loses an entry, so duplicate adds and removals of absent players leave
        /// it alone. RegisterCaptain also adds the captain to members, so a slot holding only a
        /// captain has crewCount 1.
        /// </summary>
        [Serializable]
        class Crew{
            public lobbyPlayerManager captain;
            public bool isLocked = false;
            public int flagShipCargoCapacity = 0;
            public bool isAI = false;
            public float flagShipMass = 0;
            HashSet<lobbyPlayerManager> members = new HashSet<lobbyPlayerManager>();
            int crewCount = 0;
            public int GetCrewCount(){
                return crewCount;
            }
            public SaveData3 captainsShip = new SaveData3();
            public bool AddMember(lobbyPlayerManager lpm){
                if(members.Add(lpm)){
                    crewCount++;
                    return true;
                }
                return false;
            }
            public bool RemoveMember(lobbyPlayerManager lpm){
                if(members.Remove(lpm)){
                    crewCount--;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Returns the live set, not a copy. A caller that removes members while iterating must
            /// copy it first, as DisbandCrew does.
            /// </summary>
            public HashSet<lobbyPlayerManager> GetMembers(){
                return members;
            }
            /// <summary>
            /// Clears the ship, cargo, privacy flag and kick list but leaves members and captain
            /// untouched. Callers run RemoveShip before this, because Reset zeroes flagShipMass,
            /// which RemoveShip needs for its subtraction.
            /// </summary>
            public void Reset()
            {
                isLocked = false;
                flagShipCargoCapacity = 0;
                captainsShip = new SaveData3();
                flagShipMass = 0;
                kickedMembers.Clear();
            }
            public HashSet<ulong> kickedMembers = new HashSet<ulong>();
        }
        public float GetTeamMass(int t){
            return teams[t].teamMass;
        }
        public int GetShipCargo(int t, int captain){
            return teams[t].crews[captain].flagShipCargoCapacity;
        }
        public float GetGlobalMass(){
            return globalMass;
        }
        public lobbyPlayerManager GetCaptain(int team, int captain){
            return teams[team].crews[captain].captain;
        }
        public HashSet<lobbyPlayerManager> GetCrew(int team, int captain){
            return teams[team].crews[captain].GetMembers();
        }
        public bool IsCrewPrivate(int team, int captain){
            return teams[team].crews[captain].isLocked;
        }
        public void SetCrewPrivate(int team, int captain, bool isPrivate){
            teams[team].crews[captain].isLocked = isPrivate;
        }
        /// <summary>
        /// Adds the player to the member set, makes them captain and installs the ship through
        /// SwapShip so the mass totals include it. For the local player it also opens the game
        /// mode's captain menu and shows their share values. Always returns true, so occupancy
        /// checks are left to the callers.
        /// </summary>
        public bool RegisterCaptain(lobbyPlayerManager player, int team, int captain, SaveData3 ship){
            if(player.isLocalPlayer & player) {
                DMTM.EMShowMenu(DMTM.GetSettings().captainMenu);
                DMTM.UpdateShareUI(player.crewShares, player.captainShares);
            }
            teams[team].crews[captain].AddMember(player);
            teams[team].crews[captain].captain = player;
            SwapShip(ship, team, captain);
            return true;
        }
        /// <summary>
        /// Sets the captain directly without touching members or mass. A null player clears the
        /// captain, which DemoteCaptain relies on. Out-of-range indices are logged and return
        /// false.
        /// </summary>
        public bool PromoteCaptain(lobbyPlayerManager player, int team, int captain){
            if(team >= teams.Length | team < 0){
                Debug.Log(team);
                return false;
            }
            if(captain >= teams[team].crews.Length | captain < 0){
                Debug.Log(captain);
                return false;
            }
            teams[team].crews[captain].captain = player;
            return true;
        }
        /// <summary>
        /// First subtracts the mass of every part of the slot's current ship from the team and
        /// global totals, then installs the new ship and adds its part masses back. Example: an old
        /// ship totaling 500 replaced by one totaling 800 raises teamMass and globalMass by 300.
        /// Each part's mass and cargo come from the prefab at its objID index.
        /// </summary>
        public void SwapShip(SaveData3 ship, int team, int captain){
            {
                float tempMass = 0;
                var s = GetShip(team, captain);
                if (s != null && s.objID != null)
                {
                    foreach (int j in s.objID)
                    {
                        tempMass = buildPrefabs.bpf.prefabs[j].GetComponent<cubeProps>().mass;
                        teams[team].teamMass -= tempMass;
                        globalMass -= tempMass;
                    }
                }
            }
            // A null ship, or one with no part list, takes the else branch, which stores an empty
            // SaveData3 and a flagship mass of zero.
            teams[team].crews[captain].captainsShip = ship;
            float s2 = 0;
            if(ship != null && ship.objID != null){
                int v = 0;
                foreach (int i in ship.objID){
                    float m = buildPrefabs.bpf.prefabs[i].GetComponent<cubeProps>().mass;
                    v += buildPrefabs.bpf.prefabs[i].GetComponent<cubeProps>().cargoCapacity;
                    teams[team].teamMass += m;
                    globalMass += m;
                    s2 += m;
                }
                // Cargo capacity is summed over the parts like mass. flagShipMass is kept so that
                // RemoveShip can later subtract exactly what was added here.
                teams[team].crews[captain].flagShipCargoCapacity = v;
                teams[team].crews[captain].flagShipMass = s2;
            }
            else
            {
                teams[team].crews[captain].captainsShip = new SaveData3();
                teams[team].crews[captain].flagShipMass = 0;
            }
        }
        public bool IsCrewEmpty(int team, int captain){
            return teams[team].crews[captain].GetCrewCount() == 0;
        }
        /// <summary>
        /// The local captain returns to the starting menu, and the captain is removed from members
        /// and cleared. If no crew remain, the ship's mass is taken off the totals and the slot is
        /// reset; if crew remain, the ship and its mass stay with the slot.
        /// </summary>
        public void UnregisterCaptain(int team, int captain){
            if(lobbyPlayerManager.localLobbyPM == GetCaptain(team, captain) & GetCaptain(team, captain)) {
                DMTM.EMShowMenu(DMTM.GetSettings().startingMenu);
            }
            teams[team].crews[captain].RemoveMember(teams[team].crews[captain].captain);
            teams[team].crews[captain].captain = null;
            if(IsCrewEmpty(team, captain)) {
                RemoveShip(team, captain);
                teams[team].crews[captain].Reset();
            }
        }
        /// <summary>
        /// Removes every captain through DMTM.abandonPost, which on the server also disbands their
        /// crews. Used before the team layout is rebuilt.
        /// </summary>
        public void UncaptainAll(){
            for(int i = 0; i < teamCt; i++){
                for(int j = 0; j < captainCt; j++){
                    if(GetCaptain(i,j)){
                        DMTM.abandonPost(GetCaptain(i,j)?.gameObject);
                    }
                }
            }
        }
        /// <summary>
        /// Subtracts the stored flagship mass without clearing it; Reset clears it afterwards.
        /// </summary>
        public void RemoveShip(int team, int captain){
            float m = teams[team].crews[captain].flagShipMass;
            teams[team].teamMass -= m;
            globalMass -= m;
        }
        /// <summary>
        /// For the local player, shows the after-ship-selected menu and the captain's share values.
        /// Returns false when the player was already a member.
        /// </summary>
        public bool RegisterCrew(lobbyPlayerManager player, int team, int captain){
            if(player.isLocalPlayer) {
                lobbyPlayerManager c = GetCaptain(team, captain);
                DMTM.EMShowMenu(DMTM.GetSettings().afterShipSelectedMenu);
                if (c)
                {
                    DMTM.UpdateShareUI(c.crewShares, c.captainShares);
                }
            }
            return teams[team].crews[captain].AddMember(player);
        }
        /// <summary>
        /// Returns false when the player was not in the crew. When the last member leaves, the ship
        /// mass is removed and the slot reset.
        /// </summary>
        public bool UnregisterCrew(lobbyPlayerManager player, int team, int captain){
            if(player.isLocalPlayer) DMTM.EMShowMenu(DMTM.GetSettings().startingMenu);
            if(teams[team].crews[captain].RemoveMember(player)){
                if(IsCrewEmpty(team, captain)){
                    RemoveShip(team, captain);
                    teams[team].crews[captain].Reset();
                }
                return true;
            }
            return false;
        }
        public SaveData3 GetShip(int team, int captain){
            return teams[team].crews[captain].captainsShip;
        }
    }
    [SerializeField]
    TileSelector tileSelector;
    public BackgroundManager brManager;
    /// <summary>
    /// Replaced whenever teamCt or shipsPerTeam is assigned, so any reference held across such an
    /// assignment points to stale data.
    /// </summary>
    public TeamData teamData;
    public static bool serverOnlyGame;
    int _shipsPerTeam = 4;
    /// <summary>
    /// Every assignment, even of the current value, uncaptains everyone and rebuilds teamData and
    /// the captain block UI through InitDMTM.
    /// </summary>
    public int shipsPerTeam
    {
        get {
            return _shipsPerTeam;
        }
        set
        {
            teamData.UncaptainAll();
            _shipsPerTeam = value;
            InitDMTM();
        }
    }
    int _teamCt = 2;
    /// <summary>
    /// Works the same as shipsPerTeam: any assignment wipes all positions and rebuilds the grid.
    /// </summary>
    public int teamCt
    {
        get {
            return _teamCt;
        }
        set
        {
            teamData.UncaptainAll();
            _teamCt = value;
            InitDMTM();
        }
    }
    /// <summary>
    /// True only when the local player is on a team and that slot is locked. Requires localLobbyPM
    /// to be set.
    /// </summary>
    private bool privateCrew{
        get{
            lobbyPlayerManager l = lobbyPlayerManager.localLobbyPM;
            return l.playerTeamNum > -1 && teamData.IsCrewPrivate(l.playerTeamNum, l.playerCaptainNum);
        }
    }
    public bool GetPrivateCrew(){
        return privateCrew;
    }
    /// <summary>
    /// Mass thresholds used by WithinMassBracket; bracket i spans massBrackets[i] to massBrackets[i
    /// + 1].
    /// </summary>
    [SerializeField]
    private int[] massBrackets;
    /// <summary>
    /// Index of the bracket fixed by the first captain's ship. -1 means none is chosen, and it is
    /// reset to -1 whenever no captains remain.
    /// </summary>
    private int activeBracket = -1;
    public ServerInfo serverInfo;
    public GameObject AIOptions;
    public GameObject kickPlayerOptions;
    public GameObject getShipOption;
    public GameObject invitePlayerOptions;
    public bool lockCrew;
    public Transform pbAnchor;
    public int strictness;
    public bool matchBegun;
    public List<string>[] gameModeMaps;
    /// <summary>
    /// Cooldown in seconds for role changes. Update counts it down, actions are allowed only once
    /// it drops below zero, and each accepted action sets it back to 1.
    /// </summary>
    public float JoinTimer = 1;
    public int startAtTime;
    public bool verifyingAirship = false;
    public bool launched = false;
    [SerializeField]private GameObject shipBlockPrefab;
    ExpeditionCaptainBlock[][] expeditionCaptainBlocks;
    [SerializeField]
    ContractSelector[] contractSelectors;
    public GameObject redCaptainButton;
    public MapCollection[] maps;
    bool doNotVote;
    public bool autoCaptainPlayer;
    /// <summary>
    /// Counts up while networking is active and the match has not begun; SwapShip(string) sets it
    /// to 0.
    /// </summary>
    float swapTimer = 10;
    //*****
    //UI
    //*****
    [SerializeField]
    RectTransform massBalance;
    [SerializeField]
    Text t1MassText, t2MassText;
    public GameObject AIPlayer;
    /// <summary>
    /// Set by RedrawPlayerList and consumed by LateUpdate, so many changes in one frame produce a
    /// single redraw.
    /// </summary>
    bool doRedraw;
    [SerializeField]Color[] teamCaptainColor;
    [SerializeField]Color gold;
    public HashSet<lobbyPlayerManager> lobbyPlayerManagers = new HashSet<lobbyPlayerManager>();
    public string version;
    public HashSet<ulong> kickedPlayers = new HashSet<ulong>();
    /// <summary>
    /// Positions captured at launch, keyed by Steam ID; ReassumeRole reads them when a player
    /// reconnects.
    /// </summary>
    Dictionary<ulong, LobbyPosition> lobbyPositionsOnLaunch = new Dictionary<ulong, LobbyPosition>();
    /// <summary>
    /// Gates role changes and list redraws until lobby sync has completed.
    /// </summary>
    public bool unlocked;

    public GameObject connectingToServerOverlay;

    int readiedPlayers;
    /// <summary>
    /// Parallel lists: entry i of the game list and entry i of the lobby list belong to the same
    /// player, which StaggerStart relies on when pairing them.
    /// </summary>
    public List<GameObject> readyGamePlayerList = new List<GameObject>();
    public List<GameObject> readyLobbyPlayerList = new List<GameObject>();
    public bool skipAnyway;
    public NetworkMessageDelegate sceneChangeMessage;
    bool allPlayersLoadedIn;

    public Color readyColor;
    public Color unreadyColor;
    bool localPlayerIsReady;
    
    bool initializedTeams = false;
    bool matchover = false;

    public int MaxAI = 10;
    public GameObject workingShip;
    public int playersConfirmed = 0;
    public GameObject[] ExpeditionMenus;

    public Transform[] chatAnchors;
    [SerializeField]Dropdown clanSelectSlider;
    /// <summary>
    /// Faction choice for the clan dropdown. Start adds options in list order, so a list index is
    /// used as the dropdown index.
    /// </summary>
    class ClanData{
        public ulong steamID;
        public string clanName;
    }
    /// <summary>
    /// Four fixed entries with IDs 0 to 3 come first; Start appends the player's non-official Steam
    /// groups after them.
    /// </summary>
    List<ClanData> playerClans = new List<ClanData>() {
        new ClanData(){ steamID = 0, clanName = "No Faction" },
        new ClanData(){ steamID = 1, clanName = "Azure Knights" },
        new ClanData(){ steamID = 2, clanName = "Scarlet Company" },
        new ClanData(){ steamID = 3, clanName = "Emerald Guild" }
    };
    /// <summary>
    /// Maps a dropdown index to a game mode index; both entries map to themselves.
    /// </summary>
    int[] dropDownToGameMode = {
        0,
        1
    };
    /// <summary>
    /// Per-mode lobby behavior. The menu fields are indices into ExpeditionMenus and are passed to
    /// EMShowMenu.
    /// </summary>
    class GameModeLobbySetting{
        public bool showRedTeamButton;
        public int startingMenu;
        public bool allowJoinRedTeam;
        public bool shipsCostResources;
        public bool allowPrivateCrews;
        public int captainMenu;
        public int afterShipSelectedMenu;
    }
    /// <summary>
    /// Read through GetSettings by serverInfo.gameMode, so the game mode must be 0 or 1 when
    /// settings are looked up.
    /// </summary>
    GameModeLobbySetting[] gameModeLobbySettings = {
        new GameModeLobbySetting{
            showRedTeamButton = false,
            startingMenu = 0,
            allowJoinRedTeam = true,
            shipsCostResources = true,
            allowPrivateCrews = true,
            captainMenu = 2,
            afterShipSelectedMenu = 4
        },
        //Battlefield
        new GameModeLobbySetting{
            showRedTeamButton = true,
            startingMenu = 7,
            allowJoinRedTeam = true,
            shipsCostResources = false,
            allowPrivateCrews = true,
            captainMenu = 7,
            afterShipSelectedMenu = 7
        }
    };
    /// <summary>
    /// Set once match settings are known: on the server in Start, on clients in ApplyMatchSyncData.
    /// abandonPost and the position RPCs do nothing until then, so early RPCs cannot act on a grid
    /// that is about to be rebuilt.
    /// </summary>
    bool gotMatchSyncData = false;
    /// <summary>
    /// Upper bound for captain and crew shares; the lower bound is 0.
    /// </summary>
    readonly int maxShares = 5;

    [SerializeField] Text captainSharesText;
    [SerializeField] Text crewSharesText;

    public GameObject[] spawnedShips;
    [SerializeField] Text shipSelectButtonText;
    [SerializeField] Text shipSelectHeaderText;
    [SerializeField] GameObject fortSelectButton;
    [SerializeField] GameObject siegeShipSelectButton;

    /// <summary>
    /// On clients, replays the server's mode, map, limits, launch state and team layout. Setting
    /// teamCt and shipsPerTeam each rebuild the grid, and the final TeamData construction leaves an
    /// empty grid that ApplyCrewSyncData then fills. The Steam lobby step runs on every side and
    /// points the chat lobby at this server on port 7777.
    /// </summary>
    public void ApplyMatchSyncData(SendableMatchData smd)
    {
        gotMatchSyncData = true;
        if (!isServer)
        {
            SetGameMode(smd.gm);
            SetMap(smd.map);
            serverInfo.maxMass = smd.maxMass;
            serverInfo.maxPartCount = smd.maxPartCount;
            serverInfo.pvp = smd.pvp;
            DMTM.launched = smd.inProgress;
            teamCt = smd.numberOfTeams;
            shipsPerTeam = smd.numberOfCaptainsPerTeam;
            teamData = new TeamData(teamCt, shipsPerTeam);
        }
        if (SteamManager.Initialized)
        {
            // For a.b.c.d, parseIPV4string yields a | b<<8 | c<<16 | d<<24. On a little-endian
            // host, NetworkToHostOrder reverses that to a<<24 | b<<16 | c<<8 | d, the numeric form
            // handed to Steam.
            SteamMatchmaking.SetLobbyGameServer(ChatManager.chatManager.gameLobbyID, (uint)IPAddress.NetworkToHostOrder(parseIPV4string(NetworkManager.singleton.networkAddress)), 7777, (CSteamID)smd.lobbyID);
            SteamMatchmaking.SetLobbyData(ChatManager.chatManager.gameLobbyID, "gm", "battle");
        }
        ChatManager.chatManager.AddMessage(string.Format("Connected to server: {0}\nMax Parts: {1}\nMax Mass: {2}\nPvP: {3}", smd.serverName, smd.maxPartCount.ToString(), smd.maxMass.ToString(), (smd.pvp) ? "Enabled" : "Disabled"));
    }
    /// <summary>
    /// Restores one slot from a snapshot. A human captain goes through RegisterCaptainForClient,
    /// which also installs the ship. With no captain or an AI captain, only the ship and its mass
    /// are applied. Crew other than the captain are then registered, and destroyed entries are
    /// skipped.
    /// </summary>
    public void ApplyCrewSyncData(SendableCrewData scd)
    {
        int team = scd.t;
        int c = scd.c;
        if (scd.captain)
        {
            RegisterCaptainForClient(scd.captain, team, c, scd.ship);
        }
        else
        {
            teamData.SwapShip(scd.ship, team, c);
        }
        teamData.SetCrewPrivate(team, c, scd.locked);
        for (int i = 0; i < scd.crew.Length; i++)
        {
            var m = scd.crew[i];
            if (m && m != scd.captain)
            {
                RegisterCrewForClient(m.GetComponent<lobbyPlayerManager>(), team, c);
            }
        }
    }

    /// <summary>
    /// Entry point for joining a match already underway. A client crew member must be on a team,
    /// and their captain must have launched; a slot with no captain passes. A client captain waits
    /// for the server's launch flag. The server launches directly.
    /// </summary>
    public void LoadInLate()
    {
        if (!isServer)
        {
            if (!lobbyPlayerManager.localLobbyPM.IsCaptain())
            {
                if (lobbyPlayerManager.localLobbyPM.playerTeamNum < 0)
                {
                    ChatManager.chatManager.AddMessage("You cannot launch as a spectator!", null, Color.red);
                    return;
                }
                lobbyPlayerManager l = teamData.GetCaptain(lobbyPlayerManager.localLobbyPM.playerTeamNum, lobbyPlayerManager.localLobbyPM.playerCaptainNum);
                if (l && !l.launched)
                {
                    ChatManager.chatManager.AddMessage("You must wait for your captain to launch first!", null, Color.red);
                    return;
                }
            }
            else if (!launched)
            {
                ChatManager.chatManager.AddMessage("You must wait for the host to launch first!", null, Color.red);
                return;
            }
            matchBegun = true;
            DMManager.mainMenu.gameObject.SetActive(false);
            SceneManager.LoadScene("deathmatch");
        }
        else
        {
            matchBegun = true;
            DMManager.mainMenu.launchDM();
        }
    }
    /// <summary>
    /// Replaces teamData with an empty grid and rebuilds one ExpeditionCaptainBlock per slot,
    /// destroying the old blocks first. New blocks are parented next to the prefab with
    /// worldPositionStays false, so they lay out in the same container.
    /// </summary>
    void InitDMTM()
    {
        teamData = new TeamData(teamCt, shipsPerTeam);
        if(expeditionCaptainBlocks != null) {
            for(int i = 0; i < expeditionCaptainBlocks.Length; i++) {
                for(int j = 0; j < expeditionCaptainBlocks[i].Length; j++) {
                    if(expeditionCaptainBlocks[i][j]) {
                        Destroy(expeditionCaptainBlocks[i][j].gameObject);
                    }
                }
            }
        }
        expeditionCaptainBlocks = new ExpeditionCaptainBlock[teamCt][];
        for(int i = 0; i < teamCt; i++) {
            expeditionCaptainBlocks[i] = new ExpeditionCaptainBlock[shipsPerTeam];
            for(int j = 0; j < shipsPerTeam; j++){
                expeditionCaptainBlocks[i][j] = Instantiate(shipBlockPrefab).GetComponent<ExpeditionCaptainBlock>();
                expeditionCaptainBlocks[i][j].transform.SetParent(shipBlockPrefab.transform.parent, false);
                expeditionCaptainBlocks[i][j].Initialize(i, j);
            }
        }
    }
	/// <summary>
	/// DMTM must be set before InitDMTM and before the teamCt assignment, because that setter calls
	/// UncaptainAll and so DMTM. The assignment rebuilds the grid a second time as 13 teams by the
	/// current slot count.
	/// </summary>
	void Awake(){
		DMTM = this;
		InitDMTM();
        teamCt = 13;
        gameModeMaps = new List<string>[2];
        gameModeMaps[0] = new List<string>() { "Archipelago" };
        gameModeMaps[1] = new List<string>() { "Archipelago" };
        // Removes AI lobby objects left in the scene at startup.
        foreach(GameObject a in GameObject.FindGameObjectsWithTag("ai")) {
            Destroy(a);
        }
    }

    /// <summary>
    /// Once the Steam game server is started, its callbacks have to be pumped every frame, which is
    /// why RunCallbacks sits in Update.
    /// </summary>
    void Update()
    {
        if (!matchBegun && NetworkManager.singleton.isNetworkActive)
        {
            swapTimer += Time.deltaTime;
        }
        if (JoinTimer >= 0)
        {
            JoinTimer -= Time.deltaTime;
        }
        if (DMManager.mainMenu.startedSteamServer)
        {
            GameServer.RunCallbacks();
        }
    }
    /// <summary>
    /// Persists across scene loads and reads saved server settings from ServerSettings.txt as JSON.
    /// Only the server applies the saved mode and map; clients just mirror them in the selectors
    /// and show the connecting overlay until sync. A server with no local client drops to quality
    /// level 1 and 30 fps. Clients with Steam build the faction dropdown.
    /// </summary>
    void Start(){
        
        DontDestroyOnLoad(this.gameObject);
		string path = Application.persistentDataPath + "/ServerSettings.txt";
        if (!isServer)
        {
            connectingToServerOverlay.SetActive(true);
        }
        if (File.Exists(path)){
			string settingsContents = File.ReadAllText(Application.persistentDataPath + "/ServerSettings.txt");
			serverInfo = JsonUtility.FromJson<ServerInfo>(settingsContents);
            // The map index is saved before DropDownSelectGameMode runs, because ServerSetGameMode
            // resets serverInfo.map to 0; ServerSetMap(m) then restores it.
            int m = serverInfo.map;
            DMManager.mainMenu.gameModeSelector.value = serverInfo.gameMode;
            DMManager.mainMenu.gameModeSelector.RefreshShownValue();
            DMManager.mainMenu.mapSelector.value = serverInfo.map;
            DMManager.mainMenu.mapSelector.RefreshShownValue();
            if (isServer)
            {
                DropDownSelectGameMode(serverInfo.gameMode);
                ServerSetMap(m);
            }
        }
        if(!isClient & isServer) {
            QualitySettings.SetQualityLevel(1);
            Application.targetFrameRate = 30;
        }
        // The server owns the settings, so it counts as synced from the start.
        if(isServer) {
            gotMatchSyncData = true;
        }
        if (isClient & SteamManager.SafeInitialized)
        {
            var c = SteamFriends.GetClanCount();
            List<CSteamID> nonOfficialclans = new List<CSteamID>();
            for (int i = 0; i < c; i++)
            {
                CSteamID clan = SteamFriends.GetClanByIndex(i);
                // Official game groups are skipped, so only other groups become selectable
                // factions.
                if (!SteamFriends.IsClanOfficialGameGroup(clan))
                {
                    nonOfficialclans.Add(clan);
                    string clanName = SteamFriends.GetClanName(clan);
                    
                    string clanTag = SteamFriends.GetClanTag(clan);

                    playerClans.Add(new ClanData
                    {
                        steamID = clan.m_SteamID,
                        clanName = clanName
                    });
                }
            }
            var options = new List<Dropdown.OptionData>();
            foreach (var a in playerClans)
            {
                Dropdown.OptionData o = new Dropdown.OptionData(a.clanName);
                options.Add(o);
            }
            clanSelectSlider.AddOptions(options);
            clanSelectSlider.onValueChanged.AddListener(PlayerSelectClan);
        }
    }
    /// <summary>
    /// Sends the chosen faction ID to the server and stores it in two PlayerPrefs ints, since
    /// PlayerPrefs holds 32-bit ints. Part 1 is the low 32 bits, taken by a truncating cast; part 2
    /// is the high 32 bits. Example: ID 0x0000000500000007 stores 7 and 5.
    /// </summary>
    public void PlayerSelectClan(int value)
    {
        var a = playerClans[value];
        lobbyPlayerManager.localLobbyPM.CmdSetPlayerClan(a.steamID);
        PlayerPrefs.SetInt("lastFactionIDPart1", (int)a.steamID);
        PlayerPrefs.SetInt("lastFactionIDPart2", (int)(a.steamID >> 32));
    }
    /// <summary>
    /// Finds a faction's dropdown index by ID. If no entry matches, the selection is left
    /// unchanged.
    /// </summary>
    public void SelectGroupByID(ulong id)
    {
        int o = 0;
        foreach (var a in playerClans)
        {
            if (a.steamID == id)
            {
                clanSelectSlider.value = o;
                break;
            }
            o++;
        }
    }
    bool IsExpedition(int g){
        return g == 0;
    }
    bool IsBattleField(int g){
        return g == 1;
    }
    /// <summary>
    /// Indexes the settings table directly by serverInfo.gameMode, so a mode outside 0 to 1 throws.
    /// </summary>
    GameModeLobbySetting GetSettings(){
        return gameModeLobbySettings[serverInfo.gameMode];
    }
    /// <summary>
    /// Converts a dropdown index to a game mode and applies it on the server. With no local client,
    /// the match launches by itself three seconds later through DelayedLaunch.
    /// </summary>
    public void DropDownSelectGameMode(int gm)
    {
        gm = dropDownToGameMode[gm];
        ServerSetGameMode(gm);
        if (!isClient) {
            print("delayed launch");
            StartCoroutine(DelayedLaunch());
        }
    }
    IEnumerator DelayedLaunch() {
        yield return new WaitForSeconds(3);
        if(!isClient) {
            DMManager.mainMenu.launchDM();
        }
    }
    /// <summary>
    /// Server-side mode change. The layout comes from the mode's first map, and each of the slot
    /// and team assignments rebuilds the grid. Settings are saved, clients get RpcSetGameMode, the
    /// map is reset to 0, everyone is uncaptained and the mass bar is redrawn.
    /// </summary>
    public void ServerSetGameMode(int gm)
    {
        if(isServer)
        {
            gm = Mathf.Clamp(gm, 0, maps.Length);
            serverInfo.gameMode = gm;
            redCaptainButton.SetActive(gameModeLobbySettings[gm].showRedTeamButton);
            serverInfo.map = 0;
            shipsPerTeam = maps[serverInfo.gameMode].maps[0].GetComponent<MapData>().maxShipsPerTeam;
            teamCt = maps[serverInfo.gameMode].maps[0].GetComponent<MapData>().teams;
            UpdateServerInfo();
            DMManager.mainMenu.mapSelector.ClearOptions();
            DMManager.mainMenu.mapSelector.AddOptions(gameModeMaps[gm]);
            DMManager.mainMenu.gameModeSelector.RefreshShownValue();
            EMShowMenu(gameModeLobbySettings[gm].startingMenu);
            RpcSetGameMode(serverInfo.gameMode);
            ServerSetMap(serverInfo.map);
            teamData.UncaptainAll();
            UpdateMassBalance();
        }
    }
    /// <summary>
    /// Client-side mirror of ServerSetGameMode without saving or RPCs: shows the mode's starting
    /// menu, fills the map list and rebuilds the grid from the mode's first map.
    /// </summary>
    public void SetGameMode(int gm)
    {
        gm = Mathf.Clamp(gm, 0, maps.Length);
        EMShowMenu(gameModeLobbySettings[gm].startingMenu);
        serverInfo.gameMode = gm;
        redCaptainButton.SetActive(gameModeLobbySettings[gm].showRedTeamButton);
        DMManager.mainMenu.gameModeSelector.value = gm;
        DMManager.mainMenu.mapSelector.ClearOptions();
        DMManager.mainMenu.mapSelector.AddOptions(gameModeMaps[gm]);
        DMManager.mainMenu.gameModeSelector.RefreshShownValue();
        shipsPerTeam = maps[gm].maps[0].GetComponent<MapData>().maxShipsPerTeam;
        teamCt = maps[gm].maps[0].GetComponent<MapData>().teams;
        serverInfo.map = 0;
		UpdateMassBalance();
    }
    /// <summary>
    /// Returns the MapData component of the current mode's current map.
    /// </summary>
    public MapData GetMapData(){
        int gm = serverInfo.gameMode;
        gm = Mathf.Clamp(gm, 0, maps.Length);
        int m = serverInfo.map;
        m = Mathf.Clamp(m, 0, maps[gm].maps.Length);
        return maps[gm].maps[m].GetComponent<MapData>();
    }
    /// <summary>
    /// Used when the map forbids watercraft. Compares each captain's total part mass with their
    /// summed balloon thrust and removes the captain when mass times 10 is at least the lift.
    /// Example: mass 1000 with lift 9000 gives 10000 ≥ 9000, so the captain is removed; lift 12000
    /// keeps them.
    /// </summary>
    public void UncaptainSeaMen()
    {
        for(int t = 0; t < teamCt; t++)
        {
            for(int c = 0; c < shipsPerTeam; c++)
            {
                if(teamData.GetCaptain(t, c))
                {
                    float waterWeight = 0;
                    float balloonLift = 0;
                    foreach(var b in teamData.GetShip(t, c).objID)
                    {
                        cubeProps p = buildPrefabs.bpf.prefabs[b].GetComponent<cubeProps>();
                        waterWeight += p.mass;
                        if (p.isBalloon)
                        {
                            balloonLift += p.thrust;
                        }
                    }
                    if(waterWeight * 10 >= balloonLift)
                    {
                        abandonPost(teamData.GetCaptain(t, c).gameObject);
                    }
                }
            }
        }
    }
    /// <summary>
    /// On the server, clamps the map into the mode's range, saves it, pushes it to clients, sets
    /// the Steam map name and uncaptains watercraft captains on maps that forbid them. On a client
    /// the call becomes a map vote sent through the local lobby player, unless doNotVote is set.
    /// </summary>
    public void ServerSetMap(int m)
    {
        if (isServer)
        {
            m = Mathf.Clamp(m, 0, maps[Mathf.Clamp(serverInfo.gameMode, 0, maps.Length - 1)].maps.Length - 1);
            serverInfo.map = m;
            UpdateServerInfo();
            RpcSetMap(serverInfo.map);
            DMManager.mainMenu.mapSelector.SetValueWithoutNotify(serverInfo.map);
            if(DMManager.mainMenu.startedSteamServer) {
                // Map 0 reports one Steam map name; any other index reports the second name.
                if(m == 0) {
                    SteamGameServer.SetMapName("Archipelago");
                }
                else {
                    SteamGameServer.SetMapName("Archipelago II");
                }
            }
            DMManager.mainMenu.mapSelector.RefreshShownValue();
            if (!GetMapData().allowWaterCraft)
            {
                UncaptainSeaMen();
            }
        }
        else if (lobbyPlayerManager.localLobbyPM & !doNotVote)
        {
            lobbyPlayerManager.localLobbyPM.PlayerRequestMap(m);
        }
    }
    [ClientRpc]
    public void RpcSetGameMode(int gm){
        if(!isServer)
            SetGameMode(gm);
    }
    /// <summary>
    /// Sets the map locally and rebuilds the selector text as vote tallies. Each player object
    /// whose requestingMap is above -1 adds one vote to that map index, and the current map gets a
    /// leading "&gt;". Example: the current map 0 with two votes reads "&gt;Archipelago : 2".
    /// </summary>
    public void SetMap(int m)
    {
        m = Mathf.Clamp(m, 0, maps[Mathf.Clamp(serverInfo.gameMode, 0, maps.Length)].maps.Length);
        serverInfo.map = m;
        doNotVote = true;
        doNotVote = false;
		int[] votes = new int[DMTM.gameModeMaps[DMTM.serverInfo.gameMode].Count];
        foreach (var p in GameObject.FindGameObjectsWithTag("Player"))
        {
            var lpm = p.GetComponent<lobbyPlayerManager>();
            if(lpm)
            {
                if (lpm.requestingMap > -1)
                {
                    votes[lpm.requestingMap]++;
                }
            }
        }
        string[] displayText = new string[DMTM.gameModeMaps[DMTM.serverInfo.gameMode].Count];
        int i = 0;
        foreach(var n in DMTM.gameModeMaps[DMTM.serverInfo.gameMode])
        {
            displayText[i] = n + " : " + votes[i];
            if (i == DMTM.serverInfo.map)
            {
                displayText[i] = ">" + displayText[i];
            }
            i++;
        }
        DMManager.mainMenu.mapSelector.ClearOptions();
        DMManager.mainMenu.mapSelector.AddOptions(new List<string>(displayText));
    }
    /// <summary>
    /// Runs on every side, including the host, unlike the other client mirrors, which skip the
    /// server.
    /// </summary>
    [ClientRpc]
    public void RpcSetMap(int m)
    {
        SetMap(m);
    }
    /// <summary>
    /// Offline single-player setup: first mode and map, auto-captain the player, and register a
    /// server listing that is not public.
    /// </summary>
    public void SoloSiege()
    {
        serverInfo.gameMode = 0;
        serverInfo.map = 0;
        autoCaptainPlayer = true;
        UpdateServerInfo();
        DMManager.mainMenu.serverBrowser.hostPublic = false;
        DMManager.mainMenu.serverBrowser.RegisterServerToList();
    }
    /// <summary>
    /// Saves only if the settings file already exists. File.Create truncates it before WriteAllText
    /// writes the indented JSON.
    /// </summary>
    public void UpdateServerInfo(){
        if(File.Exists(Application.persistentDataPath + "/ServerSettings.txt")) {
            string saveString = JsonUtility.ToJson(serverInfo, true);
		    File.Create(Application.persistentDataPath + "/ServerSettings.txt").Close();
		    File.WriteAllText(Application.persistentDataPath + "/ServerSettings.txt",saveString);
        }
    }
    public void ToggleSwapMenu()
    {
        QuestManager.qm.shipSwapMenu.SetActive(true);
    }
    /// <summary>
    /// Loads a named ship file from persistent data and starts verification, resetting the join
    /// cooldown and the swap timer first. A missing file is only logged.
    /// </summary>
    public void SwapShip(string s){
        JoinTimer = 1;
        swapTimer = 0;
		string path = Application.persistentDataPath + "/"+s+".ship";
		SaveData3 save = null;
		if(File.Exists(path)) {
			save = (SaveData3)AirshipGenerator.GetSaveFromFile(s);
            SwapShip(save);
            return;
		}
		Debug.Log("Ship does not exist");
    }
    /// <summary>
    /// Verification runs as a coroutine against the current map's watercraft and landship rules.
    /// The result goes to the default response handler, not back to this method.
    /// </summary>
    public void SwapShip(SaveData3 ship)
    {
        StartCoroutine(AirshipGenerator.IndependentVerification(ship, lobbyPlayerManager.localLobbyPM, GetMapData().allowWaterCraft, GetMapData().allowLandships, AirshipGenerator.BuildType.ship, AirshipGenerator.DefaultVerificationResponse));
    }
    /// <summary>
    /// Uses the hangar autosave. When a QuestManager exists, a client in a mode where ships cost
    /// resources is stopped silently if it cannot afford the ship. A ship with no parts is refused
    /// with a chat message.
    /// </summary>
    public void SwapToHangarShip()
    {
        var save = (SaveData3)AirshipGenerator.GetSaveFromFile("autosave");
        if (save == null)
        {
            ChatManager.chatManager.AddMessage("No autosave detected.", null, Color.red, FontStyles.Italic);
            return;
        }
        if (QuestManager.qm)
        {
            if (!QuestManager.qm.CanAffordShip(save) & (isClient & GMData.GameModeShipsCostResources(lobbyPlayerManager.localLobbyPM.GetGameMode())))
            {
                return;
            }
        }
        if (save.objID == null || save.objID.Length == 0)
        {
            ChatManager.chatManager.AddMessage("No ship selected in the hangar.", null, Color.red, FontStyles.Italic);
            return;
        }
        SwapShip(save);
    }
    /// <summary>
    /// Applies only to AI captains, which carry the "ai" tag. The server forwards the change to
    /// clients first. Every side then sets the AI's ship index and swaps the slot's ship so the
    /// mass totals follow.
    /// </summary>
    public void ChangeAIShip(int team, int captain, int ship)
    {
        if (teamData.GetCaptain(team, captain).tag == "ai")
        {
            if (isServer)
            {
                RpcChangeAIShip(team, captain, ship);
            }
            teamData.GetCaptain(team, captain).GetComponent<AILobbyPlayer>().ship = ship;
            teamData.SwapShip(teamData.GetCaptain(team, captain).GetComponent<AILobbyPlayer>().GetShipSave(), team, captain);
            RedrawPlayerList();
            UpdateMassBalance();
        }
    }
    [ClientRpc]
    public void RpcChangeAIShip(int team, int captain, int ship){
        if(!isServer)
            ChangeAIShip(team, captain, ship);
    }
    /// <summary>
    /// Server-side captain request that picks the slot itself. Returns false when red team joins
    /// are closed for the mode, or the ship is missing, over the mass or part limits, a forbidden
    /// craft type, or outside the active mass bracket. Otherwise the sender takes an empty slot, or
    /// else replaces an AI captain; with neither available the request fails.
    /// </summary>
    public bool SmartRegisterCaptain(int team, lobbyPlayerManager sender, SaveData3 ship = null){
        if (!GetSettings().allowJoinRedTeam & team > 0)
        {
            return false;
        }
        // On free-for-all maps, the team argument is replaced by the first team whose slot 0 has
        // no members. The scan covers all teams or, when lockLastTeam is set, all but the last
        // two. If every scanned team is occupied, team ends up as the last scanned index.
        if (GetMapData().ffa)
        {
            for (int i = 0; i < (!GetMapData().lockLastTeam ? teamCt : teamCt - 2); i++)
            {
                team = i;
                if (teamData.IsCrewEmpty(i, 0))
                {
                    break;
                }
            }
        }
        if (ship != null && ship.objID != null)
        {
            // Mass is the value the sender's lobby player reports (shipMassF), while the part
            // count comes from the ship data itself.
            float mass = sender.shipMassF;
            MapData data = GetMapData();
            lobbyPlayerManager lpm = sender.GetComponent<lobbyPlayerManager>();
            if (mass > serverInfo.maxMass | ship.objID.Length > serverInfo.maxPartCount)
            {
                return false;
            }
            if(!data.allowLandships & lpm.landship)
            {
                return false;
            }
            if (!data.allowWaterCraft & lpm.waterCraft)
            {
                return false;
            }
            if (!WithinMassBracket(mass))
            {
                return false;
            }
            // Finding an empty slot sets situation 0 and stops the loop with i at that slot, so an
            // empty slot always wins. Otherwise situation 1 holds if any AI slot was seen, with
            // captainNum at the last AI slot scanned.
            int situation = -1;
            int captainNum = 0;
            int i;
            for (i = 0; i < shipsPerTeam; i++)
            {
                if (teamData.GetCaptain(team, i) == null)
                {
                    situation = 0;
                    break;
                }
                else if (teamData.GetCaptain(team, i) && teamData.GetCaptain(team, i).tag == "ai")
                {
                    situation = 1;
                    captainNum = i;
                }
            }
            switch (situation)
            {
                // The sender leaves any old post before registering, so they never hold two
                // positions. Clients are told only when this runs on the server.
                case 0:
                    abandonPost(sender.gameObject);
                    teamData.RegisterCaptain(sender, team, i, ship);
                    UpdateMassBalance();
                    sender.setPosition(i, team);
                    RedrawPlayerList();
                    if (isServer)
                        RpcPropogateCaptainPosition(sender.gameObject, team, i, false, ship);
                    return true;
                // The AI object is destroyed and clients are told to clear it before the sender
                // takes the slot.
                case 1:
                    Destroy(teamData.GetCaptain(team, captainNum).gameObject);
                    configureAICaptainSlot(false, team, captainNum);
                    RpcEmptyByID(team, captainNum);
                    abandonPost(sender.gameObject);
                    teamData.RegisterCaptain(sender, team, captainNum, ship);
                    UpdateMassBalance();
                    sender.setPosition(captainNum, team);
                    RedrawPlayerList();
                    if (isServer)
                        RpcPropogateCaptainPosition(sender.gameObject, team, captainNum, false, ship);
                    return true;
                default:
                    print("position filled");
                    return false;
            }
        }
        else
        {
            return false;
        }
    }
    int GetMaxGlobalMass(){
        return GetMapData().maxGlobalMass;
    }
    public bool ShipsCostResources(){
        return GetSettings().shipsCostResources;
    }
    public void ButtonRegisterPlayerAsCaptain(int t)
    {
        SmartRegisterPlayerAsCaptain(t);
    }
    /// <summary>
    /// Client-side captain request. Each failed check posts a chat message: lobby synced, cooldown
    /// elapsed, not already captain of this team, a ship with parts selected, affordable when ships
    /// cost resources, within max mass and the mass bracket, and not launched unless the map allows
    /// captaining mid-match. On success it sends the captain and lock requests. Without an active
    /// client it returns true and sends nothing.
    /// </summary>
    public bool SmartRegisterPlayerAsCaptain(int t)
    {
        // On free-for-all maps, t becomes the first team without a captain in slot 0. If that team
        // is the last index or beyond, the request is refused as full.
        if (GetMapData().ffa)
        {
            int f = 0;
            while(f < teamCt)
            {
                if (teamData.GetCaptain(f, 0) != null)
                {
                    f++;
                }
                else
                {
                    t = f;
                    break;
                }
            }
            if (t >= teamCt - 1)
            {
                ChatManager.chatManager.AddMessage("All captain slots are full.", null, Color.red, FontStyles.Italic);
                return false;
            }
        }
        if (NetworkClient.active)
        {
            if (unlocked) {
                if (JoinTimer < 0) {
                    // The bitwise | evaluates both sides, so a crew member may request any team,
                    // including their own.
                    if (t != lobbyPlayerManager.localLobbyPM.playerTeamNum | lobbyPlayerManager.localLobbyPM.IsCrew()) {
                        if (lobbyPlayerManager.localLobbyPM.playerShip != null && lobbyPlayerManager.localLobbyPM.playerShip.objID != null && lobbyPlayerManager.localLobbyPM.playerShip.objID.Length != 0) {
                            if(!ShipsCostResources() || QuestManager.qm.CanAffordShip(lobbyPlayerManager.localLobbyPM.playerShip))
                            {
                                if(lobbyPlayerManager.localLobbyPM.shipMass <= serverInfo.maxMass) {
                                    if(WithinMassBracket(lobbyPlayerManager.localLobbyPM.shipMass)) {
                                        if(!launched | GetMapData().captainInProgress)
                                        {

                                            JoinTimer = 1;
                                            lobbyPlayerManager.localLobbyPM.CmdSendSmartCaptainRequest(t);
                                            lobbyPlayerManager.localLobbyPM.CmdSendLockRequest(lockCrew);
                                            return true;
                                        }
                                        else
                                        {
                                            ChatManager.chatManager.AddMessage("You cannot captain during a match in progress.", null, Color.red, FontStyles.Italic);
                                        }
                                    }
                                    else
                                    {
                                        // Example: active bracket bounds 20000 and 40000 produce
                                        // "between 20k and 40k" by integer division.
                                        ChatManager.chatManager.AddMessage("Ship must be between " + (massBrackets[activeBracket] / 1000) + "k and " + (massBrackets[activeBracket + 1] / 1000) + "k", null, Color.red, FontStyles.Italic);
                                    }
                                }
                                else {
                                    ChatManager.chatManager.AddMessage("Ship mass cannot exceed " + (serverInfo.maxMass/1000) + "k", null, Color.red, FontStyles.Italic);
                                }
                            }
                        }
                        else {
                            JoinTimer = 1;
                            ChatManager.chatManager.AddMessage("You must select a ship to be a captain", null, (Color.red + Color.yellow) / 2, FontStyles.Italic);
                            ToggleSwapMenu();
                        }
                    }
                    else {
                        ChatManager.chatManager.AddMessage("You already captain for this team", null, Color.red, FontStyles.Italic);
                    }
                }
                else {
                    ChatManager.chatManager.AddMessage("You cannot change positions so rapidly", null, Color.red, FontStyles.Italic);
                }
            }
            else {
                ChatManager.chatManager.AddMessage("Lobby sync must complete before changing role", null, Color.red, FontStyles.Italic);
            }
            return false;
           
        }
        else
        {
            return true;
        }
    }
    public void ClientRequestSiege() {
        if(!GetMapData().allowSiege) {
            ChatManager.chatManager.AddMessage("Siege is not available on this map", null, Color.red, FontStyles.Italic);
            return;
        }
        lobbyPlayerManager.localLobbyPM.CmdRequestSiege();
    }
    /// <summary>
    /// Server handler for siege requests. Returns 1 when the map has no siege, 0 when the first
    /// siege player could not become captain, and -1 on success. The first player already in game
    /// mode 1 defines the siege team. If there is none, the requester becomes captain on team 0;
    /// otherwise the requester joins that team's slot-0 crew.
    /// </summary>
    public int TryAddingToSiege(lobbyPlayerManager playerRequesting){
        if(!GetMapData().allowSiege) {
            return 1;
        }
        int siegeTeam = -1;
        foreach(var a in lobbyPlayerManagers) {
            if(a.GetGameMode() == 1) {
                siegeTeam = a.playerTeamNum;
                break;
            }
        }
        playerRequesting.SetGameMode(1);
        if(siegeTeam == -1) {
            playerRequesting.selectedSiegeShip = false;
            if(!SmartRegisterCaptain(0, playerRequesting, playerRequesting.playerShip)) {
                return 0;
            }
        }
        else
        {
            registerCrew(playerRequesting, siegeTeam, 0);
        }
        playerRequesting.SetGameMode(1);
        return -1;
    }
    /// <summary>
    /// Flips the locally held lockCrew flag and sends it to the server, under the same cooldown as
    /// role changes. Only the slot's captain may do this.
    /// </summary>
    public void PlayerLockSlot()
    {
        if(lobbyPlayerManager.localLobbyPM.playerCaptainNum > -1 & lobbyPlayerManager.localLobbyPM.IsCaptain())
        {
            if (JoinTimer < 0)
            {
                JoinTimer = 1;
                lockCrew = !lockCrew;
                if (lockCrew)
                {
                    ChatManager.chatManager.AddMessage("Your crew is now private.", null, Color.grey, FontStyles.Italic);
                }
                else
                {
                    ChatManager.chatManager.AddMessage("Your crew is now public.", null, Color.grey, FontStyles.Italic);
                }
                lobbyPlayerManager.localLobbyPM.CmdSendLockRequest(lockCrew);
            }
            else
            {
                ChatManager.chatManager.AddMessage("You cannot change crew privacy so rapidly.", null, Color.red, FontStyles.Italic);
            }
        }
        else
        {
            ChatManager.chatManager.AddMessage("Only the captain can change privacy settings.", null, Color.red, FontStyles.Italic);
        }
    }
    /// <summary>
    /// Toggles privacy from the synced state rather than from lockCrew. Allowed for a lobby captain
    /// or an in-game captain. In game the cooldown is skipped, and the request goes through the
    /// in-game commands object instead of the lobby player.
    /// </summary>
    public void TogglePrivateCrew(){
        if (!GMData.GameModeCanPrivateCrew(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Privacy settings cannot be changed for this game mode.", null, Color.red, FontStyles.Italic);
            return;
        }
        // Evaluates as (captain slot set and IsCaptain) or (in-game captain), since & binds
        // tighter than |.
        if (lobbyPlayerManager.localLobbyPM.playerCaptainNum > -1 & lobbyPlayerManager.localLobbyPM.IsCaptain() | (playercontrol.localPC && playercontrol.localPC.hpModule.isCaptain))
        {
            if (JoinTimer < 0 | playercontrol.localPC)
            {
                bool newState = !privateCrew;
                JoinTimer = 1;
                if (newState)
                {
                    ChatManager.chatManager.AddMessage("Your crew is now private.", null, Color.grey, FontStyles.Italic);
                }
                else
                {
                    ChatManager.chatManager.AddMessage("Your crew is now public.", null, Color.grey, FontStyles.Italic);
                }
                if (playercontrol.localPC)
                {
                    playercontrol.localPC.cmds.CmdSendLockRequest(newState);
                }else
                    lobbyPlayerManager.localLobbyPM.CmdSendLockRequest(newState);
            }
            else
            {
                ChatManager.chatManager.AddMessage("You cannot change crew privacy so rapidly.", null, Color.red, FontStyles.Italic);
            }
        }
        else
        {
            ChatManager.chatManager.AddMessage("Only the captain can change privacy settings.", null, Color.red, FontStyles.Italic);
        }
    }
    /// <summary>
    /// Server-side: only the player registered as that slot's captain may change its privacy, and
    /// the change is mirrored to clients.
    /// </summary>
    public bool LockSlot(lobbyPlayerManager sender, bool s)
    {
        int team = sender.playerTeamNum;
        int captain = sender.playerCaptainNum;
        if (team > -1 & captain > -1 && teamData.GetCaptain(team, captain) == sender)
        {
            teamData.SetCrewPrivate(team, captain, s);
            RpcLockSlot(team, captain, s);
            return true;
        }
        return false;
    }
    /// <summary>
    /// In-game variant: any player holding a slot may set its privacy; there is no captain check.
    /// </summary>
    public bool LockSlotInGame(lobbyPlayerManager sender, bool s)
    {
        int team = sender.playerTeamNum;
        int captain = sender.playerCaptainNum;
        if (team > -1 & captain > -1)
        {
            teamData.SetCrewPrivate(team, captain, s);
            RpcLockSlot(team, captain, s);
            return true;
        }
        return false;
    }
    public void SwapToExampleShip()
    {
        SwapShip(lobbyPlayerManager.localLobbyPM.LoadDefaultShip());
    }
    /// <summary>
    /// With brackets enabled, the first captain's ship fixes the bracket: the server picks the
    /// highest i whose threshold is below the mass. Later ships must lie between massBrackets[i]
    /// and massBrackets[i + 1] inclusive. The bracket clears when no captains remain. A client with
    /// no bracket accepts any mass. Example: thresholds {0, 20000, 40000} and mass 25000 select
    /// bracket 1, so later ships need 20000 to 40000.
    /// </summary>
    public bool WithinMassBracket(float mass)
    {
        if (!GetMapData().massBrackets)
        {
            return true;
        }
        if (!AnyCaptains())
        {
            activeBracket = -1;
        }
        if (activeBracket > -1)
        {
            if (mass >= massBrackets[activeBracket] & mass <= massBrackets[activeBracket + 1])
            {
                return true;
            }
        }
        else if (isServer)
        {
            for (int i = massBrackets.Length - 1; i > -1; i--)
            {
                if (mass > massBrackets[i])
                {
                    activeBracket = i;
                    return true;
                }
            }
        }
        else
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Same selection as WithinMassBracket, without the enabled check or an accept result. A mass
    /// at or below every threshold leaves activeBracket unchanged.
    /// </summary>
    public void GetBracket(float mass)
    {
        for (int i = massBrackets.Length - 1; i > -1; i--)
        {
            if (mass > massBrackets[i])
            {
                activeBracket = i;
                return;
            }
        }
    }
    /// <summary>
    /// Counts occupied captain slots, AI captains included.
    /// </summary>
    public bool AnyCaptains()
    {
        int captains = 0;
        for (int t = 0; t < teamCt; t++)
        {
            for (int c = 0; c < shipsPerTeam; c++)
            {
                if (teamData.GetCaptain(t, c))
                {
                    captains++;
                }
            }
        }
        return captains > 0;
    }
    /// <summary>
    /// Crew balancing for maps with balanceCrews. A join fails when a captained crew at an even
    /// team index and even slot index has fewer members (not counting the local player) than the
    /// target crew already has. It also fails when only one captain exists and the target crew is
    /// not empty. Example: a target crew of 2 against such a crew of 1 returns false.
    /// </summary>
    public bool JoiningCrewIsBalanced(int team, int cap)
    {
        if (!GetMapData().balanceCrews)
        {
            return true;
        }
        int joiningCrewSize = 0;
        foreach (lobbyPlayerManager m in teamData.GetCrew(team, cap))
        {
            if (m)
            {
                joiningCrewSize++;
            }
        }
        for (int t = 0; t < teamCt; t += 2)
        {
            for (int c = 0; c < shipsPerTeam; c += 2)
            {
                int otherCrewSize = 0;
                foreach (lobbyPlayerManager m in teamData.GetCrew(t, c))
                {
                    if (m && !m.isLocalPlayer)
                    {
                        otherCrewSize++;
                    }
                }
                if (otherCrewSize < joiningCrewSize & teamData.GetCaptain(t, c))
                {
                    return false;
                }
            }
        }
        int captains = 0;
        for (int t = 0; t < teamCt; t++)
        {
            for (int c = 0; c < shipsPerTeam; c++)
            {
                if (teamData.GetCaptain(t, c))
                {
                    captains++;
                }
            }
        }
        if (captains == 1 & joiningCrewSize > 0)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Ignored before sync, because ApplyMatchSyncData may still rebuild the grid.
    /// </summary>
    [ClientRpc]
    void RpcLockSlot(int team, int cap, bool s) {
        if(!gotMatchSyncData)
        {
            return;
        }
        teamData.SetCrewPrivate(team, cap, s);
        RedrawPlayerList();
    }
    /// <summary>
    /// Position IDs pack the team into the hundreds digit and the captain slot into the tens digit.
    /// Example: 123 gives team 1 from IDToCap, and slot 2 from IDToCrew since (123 - 100) / 10 = 2.
    /// </summary>
    public static int IDToCap(int positionID) {
        return (int)(positionID / 100);
    }
    public static int IDToCrew(int positionID) {
        return (int)((positionID - (int)(positionID / 100) * 100) / 10);
    }
    /// <summary>
    /// Client request to join a crew by packed position ID; a server cannot join. Checks lobby
    /// sync, role lock, the cooldown, crew balance and privacy before sending. The cooldown is
    /// reset as soon as it passes, even when balance or privacy then refuses the join.
    /// </summary>
    public void registerPlayerAsCrew(int positionID) {
        int t = IDToCap(positionID);
        int c = IDToCrew(positionID);
        if (!NetworkServer.active)
        {
            if (unlocked) {
                if (lobbyPlayerManager.localLobbyPM.roleLocked == false) {
                    if (JoinTimer < 0) {
                        JoinTimer = 1;
                        if (JoiningCrewIsBalanced(t, c)) {
                            if (!teamData.IsCrewPrivate(t, c)) {
                                lobbyPlayerManager.localLobbyPlayer.GetComponent<lobbyPlayerManager>().CmdSendCrewRequest(t, c);
                            }
                            else {
                                ChatManager.chatManager.AddMessage("This crew is private", null, Color.red, FontStyles.Italic);
                            }
                        }
                        else {
                            ChatManager.chatManager.AddMessage("Crews must be balanced", null, Color.red, FontStyles.Italic);
                        }
                    }
                    else {
                        ChatManager.chatManager.AddMessage("You cannot change positions so rapidly", null, Color.red, FontStyles.Italic);
                    }
                }
                else {
                    ChatManager.chatManager.AddMessage("You cannot change positions after the match begins", null, Color.red, FontStyles.Italic);
                }
            }
            else {
                ChatManager.chatManager.AddMessage("Lobby sync must complete before changing role", null, Color.red, FontStyles.Italic);
            }
        }
        else {
            ChatManager.chatManager.AddMessage("A server cannot join games", null, Color.red, FontStyles.Italic);
        }
    }
    /// <summary>
    /// Same as joining by position, but the slot comes from the inviter's current position, and
    /// neither crew privacy nor lobby sync is checked. A null inviter does nothing.
    /// </summary>
    public void AcceptCrewInvite(GameObject inviter)
    {
        if (inviter != null)
        {
            int t = inviter.GetComponent<lobbyPlayerManager>().playerTeamNum;
            int c = inviter.GetComponent<lobbyPlayerManager>().playerCaptainNum;
            if (!NetworkServer.active)
            {
                if (lobbyPlayerManager.localLobbyPM.roleLocked == false)
                {
                    if (JoinTimer < 0)
                    {
                        JoinTimer = 1;
                        if (JoiningCrewIsBalanced(t, c))
                        { lobbyPlayerManager.localLobbyPlayer.GetComponent<lobbyPlayerManager>().CmdSendCrewRequest(t, c); }
                        else
                        {
                            ChatManager.chatManager.AddMessage("Crews must be balanced", null, Color.red, FontStyles.Italic);
                        }
                    }
                    else
                    {
                        ChatManager.chatManager.AddMessage("You cannot change positions so rapidly", null, Color.red, FontStyles.Italic);
                    }
                }
                else
                {
                    ChatManager.chatManager.AddMessage("You cannot change positions after the match begins", null, Color.red, FontStyles.Italic);
                }
            }
            else
            {
                ChatManager.chatManager.AddMessage("A server cannot join games", null, Color.red, FontStyles.Italic);
            }
        }
    }
    public void OpenSteamServerBrowser()
    {
        System.Diagnostics.Process cmd = new System.Diagnostics.Process();
        cmd.StartInfo.FileName = "steam://open/servers";

        cmd.Start();
    }
    /// <summary>
    /// Draws the mass bar, and stops once launched. On free-for-all maps it compares global mass
    /// with global mass plus the map's limit; otherwise team 0 against both teams. The bar spans 94
    /// units: masses 3000 and 1000 give 3000 / 4000 × 94 = 70.5. Labels show thousands, with a
    /// minimum of 1. Team labels use a strict greater-than, so exactly 1000 reads "0K".
    /// </summary>
    void UpdateMassBalance()
    {
        if (launched) return;
        if (GetMapData().ffa)
        {
            massBalance.sizeDelta = new Vector2(teamData.GetGlobalMass() / (teamData.GetGlobalMass() + GetMapData().maxGlobalMass) * 94, massBalance.sizeDelta.y);
            if (teamData.GetGlobalMass() >= 1000)
            {
                t1MassText.text = Mathf.Clamp((teamData.GetGlobalMass() / 1000), 1, float.PositiveInfinity).ToString("####") + "K";
            }
            else
            {
                t1MassText.text = "0K";
            }
            t2MassText.text = Mathf.Clamp((GetMapData().maxGlobalMass / 1000), 1, float.PositiveInfinity).ToString("####") + "K";
        }
        else
        {
            massBalance.sizeDelta = new Vector2(teamData.GetTeamMass(0) / (teamData.GetTeamMass(0) + teamData.GetTeamMass(1)) * 94, massBalance.sizeDelta.y);
            if (teamData.GetTeamMass(0) > 1000)
            {
                t1MassText.text = Mathf.Clamp((teamData.GetTeamMass(0) / 1000), 1, float.PositiveInfinity).ToString("####") + "K";
            }
            else
            {
                t1MassText.text = "0K";
            }
            if (teamData.GetTeamMass(1) > 1000)
            {
                t2MassText.text = Mathf.Clamp((teamData.GetTeamMass(1) / 1000), 1, float.PositiveInfinity).ToString("####") + "K";
            }
            else
            {
                t2MassText.text = "0K";
            }
        }
    }
    /// <summary>
    /// Ignored before sync. On every side, the local captain of the slot switches to the after-ship
    /// menu. Only non-server sides apply the ship, since the server already did so in
    /// UpdateCaptainShip.
    /// </summary>
    [ClientRpc]
    private void RpcUpdateCaptainShip(int team, int captainNum, SaveData3 ship){
        if(!gotMatchSyncData) return;
        if (team >= 0)
        {
            if (teamData.GetCaptain(team, captainNum) == lobbyPlayerManager.localLobbyPM) {
                EMShowMenu(GetSettings().afterShipSelectedMenu);
            }
            if(!isServer) {
				teamData.SwapShip(ship, team, captainNum);
                UpdateMassBalance();
                RedrawPlayerList();
			}
        }
    }
    /// <summary>
    /// Validates a new ship against the server's max mass, posting a chat message when it is over,
    /// and against the mass bracket. Mass is summed from the part prefabs.
    /// </summary>
    public bool CanSwapToShip(int team, int captainNum, SaveData3 ship)
    {
        SaveData3 oldShip = teamData.GetShip(team, captainNum);
        if (oldShip == null)
        {
            oldShip = new SaveData3();
        }
        float massWithoutCrew = 0;
        float oldMass = 0;
        float liftPower = 0;
        foreach (int j in ship.objID)
        {
            cubeProps p = buildPrefabs.bpf.prefabs[j].GetComponent<cubeProps>();
            massWithoutCrew += p.mass;
            if (p.isBalloon)
            {
                liftPower += p.thrust / 10;
            }
        }
        oldMass = massWithoutCrew;
        foreach (int j in oldShip.objID)
        {
            cubeProps p = buildPrefabs.bpf.prefabs[j].GetComponent<cubeProps>();
            oldMass -= p.mass;
        }
        if (massWithoutCrew > serverInfo.maxMass)
        {
            ChatManager.chatManager.AddMessage("Ship mass above maximum mass of " + serverInfo.maxMass, null, Color.red);
            return false;
        }
        else if (!WithinMassBracket(massWithoutCrew)) {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Server path for a captain changing ships: validate, swap so the mass totals follow, redraw,
    /// then mirror to clients.
    /// </summary>
    public bool UpdateCaptainShip(int team, int captainNum, SaveData3 ship){
        if (!CanSwapToShip(team, captainNum, ship))
        {
            return false;
        }
        teamData.SwapShip(ship, team, captainNum);
        UpdateMassBalance();
        RedrawPlayerList();
        RpcUpdateCaptainShip(team, captainNum, ship);
        return true;
    }
    /// <summary>
    /// Server-side registration into a named slot. Without ignoreRestrictions, the ship must exist
    /// and pass the mass, part count and bracket checks, and the slot must be empty or held by an
    /// AI, which is destroyed. With ignoreRestrictions, used when restoring positions, all checks
    /// are skipped, an occupied slot is overwritten, and clients receive an empty SaveData3 instead
    /// of the ship.
    /// </summary>
    public bool registerCaptain(lobbyPlayerManager sender, int team, int captainNum, SaveData3 ship = null, bool ignoreRestrictions = false)
    {
        if ((ship != null && ship.objID != null) | ignoreRestrictions)
        {
            if (!ignoreRestrictions)
            {
                float mass = 0;
                foreach (int i in ship.objID)
                {
                    mass += buildPrefabs.bpf.prefabs[i].GetComponent<cubeProps>().mass;
                }
                if (mass > serverInfo.maxMass | ship.objID.Length > serverInfo.maxPartCount)
                {
                    return false;
                }
                if (!WithinMassBracket(mass))
                {
                    return false;
                }
            }
            if (teamData.GetCaptain(team, captainNum) == null | ignoreRestrictions)
            {
                if (sender)
                {
                    abandonPost(sender.gameObject);
                    teamData.RegisterCaptain(sender, team, captainNum, ship);
                    UpdateMassBalance();
                    sender.setPosition(captainNum, team);
                    RedrawPlayerList();
                }
                if (isServer)
                    RpcPropogateCaptainPosition(sender.gameObject, team, captainNum, false, !ignoreRestrictions ? ship : new SaveData3());
                return true;
            }
            if (teamData.GetCaptain(team, captainNum) && teamData.GetCaptain(team, captainNum).tag == "ai")
            {
                Destroy(teamData.GetCaptain(team, captainNum).gameObject);
                configureAICaptainSlot(false, team, captainNum);
                RpcEmptyByID(team, captainNum);
                abandonPost(sender.gameObject);
                teamData.RegisterCaptain(sender, team, captainNum, ship);
                UpdateMassBalance();
                sender.setPosition(captainNum, team);
                RedrawPlayerList();
                if (isServer)
                    RpcPropogateCaptainPosition(sender.gameObject, team, captainNum, false, ship);
                return true;
            }
            print("position filled");
            return false;
        }
        return false;
    }
    /// <summary>
    /// Non-server mirror; the server ran abandonPost itself before sending this.
    /// </summary>
    [ClientRpc]
    public void RpcAbandonPost(GameObject traitor){
        if(!isServer)
            abandonPost(traitor);
    }
    /// <summary>
    /// Clients destroy their copy of the AI captain; the server already did so before sending.
    /// </summary>
    [ClientRpc]
    public void RpcEmptyByID(int team, int captainNum) {
        if(!isServer) {
            if(teamData.GetCaptain(team,captainNum).tag == "ai") {
                Destroy(teamData.GetCaptain(team, captainNum).gameObject);
            }
            RedrawPlayerList();
        }
    }
    /// <summary>
    /// Client request to become a spectator, limited by the cooldown and the role lock.
    /// </summary>
    public void Spectate() {
        if(NetworkClient.active) {
            if(DMTM.JoinTimer < 0) {
                if(lobbyPlayerManager.localLobbyPM.roleLocked == false) {
                    DMTM.JoinTimer = 1;
                    lobbyPlayerManager.localLobbyPM.CmdSpectate();
                }
                else {
                    ChatManager.chatManager.AddMessage("You cannot change positions after the match begins", null, Color.red, FontStyles.Italic);
                }
            }
            else {
                ChatManager.chatManager.AddMessage("You cannot change positions so rapidly", null, Color.red, FontStyles.Italic);
            }
        }
    }
    /// <summary>
    /// Popup IDs pack the team into the tens digit and the slot into the ones digit. Example: 13
    /// gives team 1, slot 3. Clients ask the server; the server removes the AI directly.
    /// </summary>
    public void emptyAISlot(PopupMenu p){
        int team = (int)(p.id / 10);
        int captainNum = p.id % 10;
        if(!isServer) {
            lobbyPlayerManager.localLobbyPM.CmdRequestRemoveAI(team, captainNum);
        }
        else {
            emptyAISlot(team, captainNum);
        }
    }
    /// <summary>
    /// Only AI captains are removed. The local ready state is cleared first, since the lobby layout
    /// changes.
    /// </summary>
    public void emptyAISlot(int team, int captainNum){
        if(teamData.GetCaptain(team, captainNum).tag == "ai") {
            unready();
            Destroy(teamData.GetCaptain(team, captainNum).gameObject);
            configureAICaptainSlot(false, team, captainNum);
            RpcEmptyByID(team, captainNum);
        }
    }
    /// <summary>
    /// Client mirror of captain registration; it returns at once on the server, which has already
    /// registered. The sender leaves any previous post first. If the new captain's slot number
    /// equals the local player's, the captain's ship is rebuilt through the background manager.
    /// </summary>
    void RegisterCaptainForClient(GameObject sender, int team, int captainNum, SaveData3 ship)
    {
        if (isServer)
        {
            return;
        }
        unready();
        lobbyPlayerManager lpm = sender.GetComponent<lobbyPlayerManager>();
        abandonPost(sender);
        teamData.RegisterCaptain(lpm, team, captainNum, ship);
        UpdateMassBalance();
        lpm.setPosition(captainNum, team);
        RedrawPlayerList();
        if (lpm.playerCaptainNum == lobbyPlayerManager.localLobbyPM.playerCaptainNum)
        {
            SafeBuildCaptainsShip();
        }
    }
    /// <summary>
    /// Ignored before sync. Non-server sides register the captain. The host's own client only
    /// rebuilds the ship view, and only when the captain's slot matches the local player's.
    /// </summary>
    [ClientRpc]
    private void RpcPropogateCaptainPosition(GameObject sender, int team, int captainNum, bool AI, SaveData3 ship){
        if (!gotMatchSyncData){
            return;
        }
        if(!isServer) {
            RegisterCaptainForClient(sender, team, captainNum, ship);
            return;
        }
        if(isClient & !AI && sender.GetComponent<lobbyPlayerManager>().playerCaptainNum == lobbyPlayerManager.localLobbyPlayer.GetComponent<lobbyPlayerManager>().playerCaptainNum) {
            SafeBuildCaptainsShip();
        }
    }
    void SafeBuildCaptainsShip() {
        if(brManager) {
            brManager.BuildCaptainsShip();
        }
    }
    /// <summary>
    /// Performs at most one queued redraw per frame, and only once the lobby is unlocked.
    /// </summary>
    void LateUpdate(){
        if (doRedraw & unlocked)
        {
            doRedraw = false;
            DoRedrawPlayerList();
        }
    }
    /// <summary>
    /// Removes a player from their current position on every side. Before sync it does nothing, and
    /// a null player only triggers a redraw. The player's game mode is reset to 0, and the server
    /// repeats the call on clients. A captain who still holds their slot is unregistered, and on
    /// the server their crew is disbanded and their position cleared. A crew member is unregistered
    /// from their slot.
    /// </summary>
    public void abandonPost(GameObject traitor){
        if (!gotMatchSyncData)
        {
            return;
        }
        if (traitor == null)
        {
            RedrawPlayerList();
            return;
        }
        lobbyPlayerManager lpm = traitor.GetComponent<lobbyPlayerManager>();
		lpm.SetGameMode(0);
        if(isServer)
        RpcAbandonPost(traitor);
        // A captain is recognized only while the grid still lists this player as that slot's
        // captain, so a stale position does not unseat someone else.
        if(lpm.playerTeamNum > -1 && lpm.playerCaptainNum > -1) {
            if(lpm.IsCaptain() && teamData.GetCaptain(lpm.playerTeamNum, lpm.playerCaptainNum) == lpm) {
                unready();
                int tData = lpm.playerTeamNum;
                int cData = lpm.playerCaptainNum;
                UpdateMassBalance();
                teamData.UnregisterCaptain(lpm.playerTeamNum, lpm.playerCaptainNum);
                UpdateMassBalance();
                if (NetworkServer.active) {
                    DisbandCrew(tData, cData, lpm);
                    lpm.setPosition(-1, -1);
                    // With autoAI on, the server also removes the first AI captain found on team 1
                    // - tData, the other side of a two-team layout.
                    if(serverInfo.autoAI) {
                        int i = 0;
                        int teammateCaptainWithEmptyCrew = -1;
                        for(i = 0; i < shipsPerTeam; i++) {
                            if(teamData.GetCaptain(1 - tData, i) && teamData.GetCaptain(1 - tData, i).tag == "ai") {
                                teammateCaptainWithEmptyCrew = i;
                                break;
                            }
                        }
                        if(teammateCaptainWithEmptyCrew > -1) {
                            emptyAISlot(1 - tData, i);
                        }
                    }
                }
            }
            else if(lpm.IsCrew()) {
                // The local player's ready state is cleared when the leaver had the same slot
                // number.
                if(lobbyPlayerManager.localLobbyPM != null && lpm.playerCaptainNum == lobbyPlayerManager.localLobbyPM.playerCaptainNum) {
                    unready();
                }
                teamData.UnregisterCrew(lpm, lpm.playerTeamNum, lpm.playerCaptainNum);
                if(NetworkServer.active)
                lpm.setPosition(-1,-1);
            }
        }
        RedrawPlayerList();
    }
    /// <summary>
    /// In-game captain change: sets the captain without touching members or mass, and the server
    /// updates the player's stored position.
    /// </summary>
    public void PromoteCaptain(playerHP c, int team, int captain)
    {
        teamData.PromoteCaptain(c.pc.cmds.lpm, team, captain);
        if (isServer)
        {
            c.pc.cmds.lpm.setPosition(captain, team);
        }
        RedrawPlayerList();
    }
    /// <summary>
    /// Adds the player as crew, then clears the slot's captain; the ship and its mass stay with the
    /// slot.
    /// </summary>
    public void DemoteCaptain(playerHP c, int team, int captain)
    {
        teamData.RegisterCrew(c.pc.cmds.lpm, team, captain);
        teamData.PromoteCaptain(null, team, captain);
        if (isServer)
        {
            c.pc.cmds.lpm.setPosition(captain, team);
        }
        RedrawPlayerList();
    }
    /// <summary>
    /// Sends every crew member except excludePlayer through abandonPost, skipping the step when
    /// excludePlayer has loaded into the match so that in-game crews stay. Members are copied first
    /// because abandonPost removes them from the same HashSet, and changing a HashSet during
    /// foreach throws.
    /// </summary>
    public void DisbandCrew(int team, int captain, lobbyPlayerManager excludePlayer)
    {
        if (!excludePlayer || !excludePlayer.loadedIn)
        {
            List<lobbyPlayerManager> leaving = new List<lobbyPlayerManager>();
            foreach (lobbyPlayerManager m in teamData.GetCrew(team, captain))
            {
                if (m != null & m != excludePlayer)
                {
                    leaving.Add(m);
                }
            }
            foreach (lobbyPlayerManager m in leaving)
            {
                abandonPost(m.gameObject);
            }
        }
    }
    /// <summary>
    /// Only flags a redraw for LateUpdate to perform. Once the match has begun, redraws stop
    /// outside the editor.
    /// </summary>
    public void RedrawPlayerList()
    {
        if (matchBegun & !Application.isEditor)
        {
            return;
        }
        doRedraw = true;
    }
    /// <summary>
    /// Panel for the local player's crew. Sets the privacy text and shows crew blocks only for the
    /// captain and members of the local player's slot, hiding all others. Does nothing for a player
    /// with no team.
    /// </summary>
    [Serializable]public class PlayerCrewInfo{
        [SerializeField]public Transform crewMemberBlockParent;
        [SerializeField] Text crewPrivateText;
        [SerializeField] Text crewPrivateText2;
        public void Configure(TeamData td) {
            int t = lobbyPlayerManager.localLobbyPM.playerTeamNum;
            int c = lobbyPlayerManager.localLobbyPM.playerCaptainNum;
            if(t < 0) {
                return;
            }
            
            if(td.IsCrewPrivate(t,c)) {
                crewPrivateText2.text = crewPrivateText.text = "Private Crew";
            }
            else {
                crewPrivateText2.text = crewPrivateText.text = "Public Crew";
            }
            if(td.GetCaptain(t, c)) {
                lobbyPlayerManager cp = td.GetCaptain(t, c);
                if(!cp.crewBlock.gameObject.activeSelf) {
                    cp.crewBlock.gameObject.SetActive(true);
                }
                cp.crewBlock.Configure(cp);
            }
            foreach(lobbyPlayerManager m in DMTeamManager.DMTM.lobbyPlayerManagers) {
                if(m) {
                    if(td.GetCrew(t,c).Contains(m) | m == td.GetCaptain(t, c)) {
                        if(!m.crewBlock.gameObject.activeSelf) {
                            m.crewBlock.gameObject.SetActive(true);
                        }
                        m.crewBlock.Configure(m);
                    }
                    else {
                        if(m.crewBlock.gameObject.activeSelf) {
                            m.crewBlock.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }
    }
    public PlayerCrewInfo playerCrewInfo;
    /// <summary>
    /// Orders player blocks by calling SetAsLastSibling in visit order: for each slot the captain
    /// and then the crew, and finally every unassigned player. The list therefore reads slot by
    /// slot, with spectators last. Captains use mode 0 and crew mode 1, name tags take the team
    /// color, and flags show green for ready or red; the local player's flag ends gold. Clients
    /// also refresh the crew panel and every captain block.
    /// </summary>
    void DoRedrawPlayerList()
    {
        bool d = true;
        
        if(isClient) {
            playerCrewInfo.Configure(teamData);
            for (int i = 0; i < teamCt; i++) {
                for (int j = 0; j < shipsPerTeam; j++){
                    expeditionCaptainBlocks[i][j].Configure(teamData);
                }
            }
        }

        int i1 = 0;
        bool[] teamHasPlayers = new bool[teamCt];
        int p = 0;
        int r = 0;
        for (i1 = 0; i1 < teamCt; i1++)
        {
            // j is advanced alongside j1 at the end of each pass, so it always equals the slot
            // index.
            int j = 0;
            for (int j1 = 0; j1 < shipsPerTeam; j1++)
            {
                lobbyPlayerManager lpm = teamData.GetCaptain(i1,j1);
                if (lpm != null)
                {
                    if (lpm.tag != "ai")
                    {
                        if (lpm)
                        {
                            p++;
                            teamHasPlayers[i1] |= d;
                            lpm.pb.rt.SetAsLastSibling();
                            lpm.pb.nameTagBackground.color = teamCaptainColor[i1];
                            lpm.pb.SetMode(0);
                            if (lpm.GetComponent<NetworkLobbyPlayer>().readyToBegin)
                            {
                                r++;
                                lpm.pb.isYouFlag.color = Color.green;
                            }
                            else
                            {
                                lpm.pb.isYouFlag.color = Color.red;
                            }
                        }
                        else
                        {
                            Debug.Log("captain with no lb");
                        }
                    }
                    else
                    {
                        if (lpm.CompareTag("ai")){
                            teamHasPlayers[i1] |= d;
                            AILobbyPlayer ap = lpm.GetComponent<AILobbyPlayer>();
                            ap.pb.rt.SetAsLastSibling();
                            ap.pb.nameTagBackground.color = teamCaptainColor[i1];
                            ap.pb.team = i1;
                            ap.pb.captain = j;
                            ap.pb.SetMode(0);
                            ap.pb.isYouFlag.color = Color.green;
                        }
                    }
                }
                foreach (lobbyPlayerManager p1 in teamData.GetCrew(i1, j))
                {
                    if (p1 != null)
                    {
                        if (p1)
                        {
                            p1.pb.rt.SetAsLastSibling();
                            p1.pb.nameTagBackground.color = teamCaptainColor[i1];
                            p1.pb.team = i1;
                            p1.pb.captain = j;
                            p1.pb.SetMode(1);
                            if (p1.GetComponent<NetworkLobbyPlayer>().readyToBegin)
                            {
                                p1.pb.isYouFlag.color = Color.green;
                            }
                            else
                            {
                                p1.pb.isYouFlag.color = Color.red;
                            }
                        }
                        else
                        {
                            Debug.Log("crew with no lb");
                        }
                    }
                }
                j++;
            }
        }
        foreach (lobbyPlayerManager p1 in lobbyPlayerManagers)
        {
            if (p1)
            {

                if (p1.playerCaptainNum < 0 | p1.playerTeamNum < 0)
                {
                    p1.pb.rt.SetAsLastSibling();
                    p1.pb.nameTagBackground.color = Color.white;
                    p1.pb.team = -1;
                    p1.pb.captain = -1;
                    p1.pb.SetMode(0);
                    if (p1.GetComponent<NetworkLobbyPlayer>().readyToBegin)
                    {
                        p1.pb.isYouFlag.color = Color.green;
                    }
                    else
                    {
                        p1.pb.isYouFlag.color = Color.red;
                    }
                }
            }
            else
            {
                Debug.Log("found player with no manager");
            }
        }

        if (lobbyPlayerManager.localLobbyPM != null)
        {
            lobbyPlayerManager.localLobbyPM.pb.isYouFlag.color = gold;
        }
    }
    /// <summary>
    /// Only queues a redraw; fill, team and captainNum are not used.
    /// </summary>
    public void configureAICaptainSlot(bool fill, int team, int captainNum) {
        RedrawPlayerList();
    }
    /// <summary>
    /// Used on server and clients. On the server without ignoreRestrictions, a player already in
    /// the crew, or a join that breaks the balance, is refused. The player then leaves any old
    /// post, joins the set and gets their position, and the list redraws. The local player rebuilds
    /// the ship view, and the server mirrors the join to clients.
    /// </summary>
    public void registerCrew(lobbyPlayerManager sender, int team, int captainNum, bool ignoreRestrictions = false) {
        if((isServer && !ignoreRestrictions) && teamData.GetCrew(team, captainNum).Contains(sender)) {
            return;
        }
        else {
            if(isServer)
            {
                if (!ignoreRestrictions)
                {
                    if (!JoiningCrewIsBalanced(team, captainNum))
                    {
                        return;
                    }
                }
            }
            abandonPost(sender.gameObject);
            teamData.RegisterCrew(sender, team, captainNum);
            sender.setPosition(captainNum, team);
            RedrawPlayerList();
            if(sender == lobbyPlayerManager.localLobbyPlayer) {
                SafeBuildCaptainsShip();
            }
            if(isServer)
            RpcPropogateCrewPosition(sender.gameObject, team, captainNum);
        }
    }
    /// <summary>
    /// Client mirror of registerCrew, with no checks.
    /// </summary>
    void RegisterCrewForClient(lobbyPlayerManager sender, int team, int captainNum) {
        abandonPost(sender.gameObject);
        teamData.RegisterCrew(sender, team, captainNum);
        sender.setPosition(captainNum, team);
        RedrawPlayerList();
    }
    /// <summary>
    /// Ignored before sync. Non-server sides register the member. If the local player captains this
    /// slot and the joiner's Steam ID is on their blacklist, a kick is requested through the lobby
    /// player, or through the in-game commands when the lobby player is not local.
    /// </summary>
    [ClientRpc]
    private void RpcPropogateCrewPosition(GameObject sender, int team, int captainNum) {
        if (!gotMatchSyncData)
        {
            return;
        }
        lobbyPlayerManager lpm = sender.GetComponent<lobbyPlayerManager>();
        if(!isServer) {
            RegisterCrewForClient(lpm, team, captainNum);
        }
        if(lpm.isLocalPlayer) {
            SafeBuildCaptainsShip();
        }
        if (lobbyPlayerManager.localLobbyPM.IsCaptain())
        {
            int tOwn = lobbyPlayerManager.localLobbyPM.playerTeamNum;
            int cOwn = lobbyPlayerManager.localLobbyPM.playerCaptainNum;
            if (lpm.playerTeamNum == tOwn & lpm.playerCaptainNum == cOwn)
            {
                if (lobbyPlayerManager.localLobbyPM.blackList.Contains(lpm.steamID)){
                    if (lobbyPlayerManager.localLobbyPM.isLocalPlayer)
                    {
                        lobbyPlayerManager.localLobbyPM.CmdKickCrew(lpm.gameObject);
                    }
                    else if (playercontrol.localPC.isLocalPlayer)
                    {
                        playercontrol.localPC.cmds.CmdKickLobbyCrew(lpm.gameObject);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Archives every lobby slot's position through AddArchivedPosition.
    /// </summary>
    public void SavePlayerPositions() {
        foreach(var p in NetworkManager.singleton.GetComponent<NetworkLobbyManager>().lobbySlots) {
            if(p) {
                var k = p.GetComponent<lobbyPlayerManager>();
                AddArchivedPosition(k);
            }
        }
    }
    /// <summary>
    /// On reconnect during a launched match, on a map that forbids captaining in progress, restores
    /// the archived position with restrictions skipped and locks the role on server and client.
    /// Entries without a captain slot are not restored.
    /// </summary>
    public void ReassumeRole(lobbyPlayerManager lpm) {
        if (!GetMapData().captainInProgress & launched)
        {
            if (lobbyPositionsOnLaunch.ContainsKey(lpm.steamID))
            {
                print("Player reconnected");
                lpm.LockRole();
                lpm.RpcLockRole();
                LobbyPosition p;
                lobbyPositionsOnLaunch.TryGetValue(lpm.steamID, out p);
                if (p.captain > -1)
                {
                    if (p.crew > -1)
                    {
                        registerCrew(lpm, p.team, p.captain, true);
                    }
                    else
                    {
                        registerCaptain(lpm, p.team, p.captain, null, true);
                    }
                }
            }
        }
    }
    /// <summary>
    /// crew is -1 for a captain and 0 for a crew member; team and captain index the grid.
    /// </summary>
    struct LobbyPosition {
        public int team;
        public int captain;
        public int crew;
    }
    /// <summary>
    /// Archives only players on a team with a non-nil Steam ID, and the first position archived for
    /// an ID is the one kept.
    /// </summary>
    void AddArchivedPosition(lobbyPlayerManager lpm) {
        if(lpm.playerTeamNum > -1 & !lobbyPositionsOnLaunch.ContainsKey(lpm.steamID) & lpm.steamID != (ulong)CSteamID.Nil) {
            LobbyPosition l = default(LobbyPosition);
            l.team = lpm.playerTeamNum;
            l.captain = lpm.playerCaptainNum;
            l.crew = lpm.IsCaptain() ? -1 : 0;
            lobbyPositionsOnLaunch.Add(lpm.steamID, l);
        }
    }

    /// <summary>
    /// These network message types need a public parameterless constructor, because
    /// ReadMessage&lt;T&gt; creates instances through new().
    /// </summary>
    public class requestLobbyState : MessageBase{
        public string version;
        public byte[] ticket;
        public int ticketSize;
        public ulong steamID;

        public requestLobbyState()
        {
        }

    }

    public class returnLobbyState : MessageBase
    {
        public GameObject player;
        public int teamNum;
        public int captainNum;
        public int crewNum;
        public bool crewLocked;
        public SaveData3 ship = new SaveData3();
        public bool isAI;
        public int aiShip;

        public returnLobbyState()
        {
        }
    }
    public class LobbySize : MessageBase {
        public int CPT;
        public int gm;
        public int map;
        public ulong lobbyID;
        public int maxTeamMass;
        public bool inProgress;
        public LobbySize() {
            
        }
    }
    public static void OnRequestLobbyState(NetworkMessage netMsg)
    {
    }
    /// <summary>
    /// Moderators and players with a nil Steam ID get level 1. Admins get level 2, which overrides
    /// 1 because it is checked last.
    /// </summary>
    public void CheckMod(lobbyPlayerManager lpm)
    {
        if(serverInfo.steamModerators.Contains(lpm.steamID) | lpm.steamID == (ulong)CSteamID.Nil) {
            lpm.permissionLevel = 1;
        }
        if(serverInfo.steamAdmins.Contains(lpm.steamID)) {
            lpm.permissionLevel = 2;
        }
    }
    /// <summary>
    /// Packs the four octets with the first in the lowest byte. A string that does not split into
    /// exactly four parts returns 0, and a non-numeric part makes int.Parse throw.
    /// </summary>
    public static int parseIPV4string(string ipAddress) {
        string[] addrParts = ipAddress.Split(new char[] { '.' });
        if(addrParts.Length != 4) {
            return 0;
        }

        return int.Parse(addrParts[0]) | (int.Parse(addrParts[1]) << 8) | (int.Parse(addrParts[2]) << 16) | (int.Parse(addrParts[3]) << 24);
    }
    /// <summary>
    /// Client handler for the lobby summary. Points the Steam chat lobby at the server, then copies
    /// the launch state, lobby ID (unless nil), team mass bonus, mode and map into the static
    /// instance.
    /// </summary>
    public static void OnReceiveLobbySize(NetworkMessage netMsg) {
        var l = netMsg.ReadMessage<LobbySize>();
        if(SteamManager.Initialized) {
            SteamMatchmaking.SetLobbyGameServer(ChatManager.chatManager.gameLobbyID, (uint)IPAddress.NetworkToHostOrder(parseIPV4string(NetworkManager.singleton.networkAddress)), 7777, (CSteamID)l.lobbyID);
            SteamMatchmaking.SetLobbyData(ChatManager.chatManager.gameLobbyID, "gm", "battle");
        }
        DMTM.launched = l.inProgress;
        if((CSteamID)l.lobbyID != CSteamID.Nil) {
            DMManager.mainMenu.serverBrowser.mylobbyID = (CSteamID)l.lobbyID;
        }
        DMTM.serverInfo.bonusTeamMass = l.maxTeamMass;
        DMTM.SetGameMode(l.gm);
        DMTM.SetMap(l.map);
        if(lobbyPlayerManager.localLobbyPM) {
            lobbyPlayerManager.localLobbyPM.serverAddress = NetworkManager.singleton.networkAddress;
        }
        else {
            Debug.Log("Could not set server address");
        }
    }
    /// <summary>
    /// Client handler for one player's position. A captain (crewNum below 0 with a slot) or a crew
    /// member is registered with restrictions skipped. An AI entry is treated as an error and
    /// disconnects.
    /// </summary>
    public static void OnReceiveLobbyState(NetworkMessage netMsg)
    {
        var l = netMsg.ReadMessage<returnLobbyState>();
        if (!l.isAI)
        {
            if (l.player)
            {
                lobbyPlayerManager lpm = l.player.GetComponent<lobbyPlayerManager>();
                lpm.playerShip = l.ship;
                lpm.SetShip(l.ship);
                if (l.crewNum < 0 && l.captainNum >= 0)
                {
                    DMTM.registerCaptain(lpm, l.teamNum, l.captainNum, l.ship, true);
                    DMTM.teamData.SetCrewPrivate(l.teamNum, l.captainNum, l.crewLocked);
                }
                else if (l.crewNum >= 0)
                {
                    DMTM.registerCrew(lpm, l.teamNum, l.captainNum, true);
                }
            }
        }
        else
        {
            print("error loading list");
            DMManager.mainMenu.disconnect();
        }
    }
    [ClientRpc]
    public void RpcLoadIntoBattle() {
        if(!isServer) {
            launched = true;
        }
    }
    /// <summary>
    /// Server-side pairing of a player's game object with its lobby object once the player has
    /// loaded. Null lobby players, game players already listed and lobby players already loaded in
    /// are ignored. The pair is appended to the parallel ready lists, identity is copied, and the
    /// commands object is linked. Late joiners (allPlayersLoadedIn) get their position archived;
    /// otherwise the match is marked started. Both paths resync the player.
    /// </summary>
    public void readyPlayer(GameObject gamePlayer, GameObject lobbyPlayer) {
        if(lobbyPlayer == null) {
            Debug.Log("Null lobby player");
            return;
        }
        if(readyGamePlayerList.Contains(gamePlayer)) {
            Debug.Log("Player already readied");
            return;
        }
        lobbyPlayerManager pm = lobbyPlayer.GetComponent<lobbyPlayerManager>();
        playerHP hp = gamePlayer.GetComponent<playerHP>();
        if(pm.loadedIn) {
            Debug.Log("Double ready up " + pm.alias);
            return;
        }

        
        
        Debug.Log(pm.@alias + " readied up " + pm.steamID);
        readiedPlayers++;
        readyGamePlayerList.Add(gamePlayer);
        gamePlayer.name = pm.alias;
        pm.loadedIn = true;
        hp.alias = pm.alias;
        hp.steamId = pm.steamID;
        readyLobbyPlayerList.Add(lobbyPlayer);
        
        gamePlayer.GetComponent<commands>().pc = gamePlayer.GetComponent<playercontrol>();
        gamePlayer.GetComponent<commands>().lpm = lobbyPlayer.GetComponent<lobbyPlayerManager>();
        gamePlayer.GetComponent<commands>().SpawnSoloCommands();

        if(allPlayersLoadedIn)
        {
            AddArchivedPosition(pm);
            gamePlayer.GetComponent<commands>().onlyThisUser.ResyncPlayer(pm.connectionToClient, gamePlayer, lobbyPlayer);
        }
        else
        {
            GMData.GMDataScript.matchStarted = true;
            gamePlayer.GetComponent<commands>().onlyThisUser.ResyncPlayer(pm.connectionToClient, gamePlayer, lobbyPlayer);
        }
    }
    /// <summary>
    /// Always returns false.
    /// </summary>
    public bool ReadyWithOne()
    {
        return false;
    }
    /// <summary>
    /// Client toggle. The first press marks ready and sends the ready message if the lobby is
    /// unlocked and not launched; the flag is set even when no message is sent. The next press
    /// unreadies.
    /// </summary>
    public void readyUp()
    {
        if (!isServer)
        {
            NetworkLobbyPlayer lp = lobbyPlayerManager.localLobbyPlayer.GetComponent<NetworkLobbyPlayer>();
            if (!localPlayerIsReady)
            {
                localPlayerIsReady = true;
                if (!launched && unlocked)
                {
                    lp.SendReadyToBeginMessage();
                }
            }
            else
            {
                unready();
            }
        }
    }
    /// <summary>
    /// Clears the local ready flag and tells the lobby, only on clients with an active connection
    /// and a lobby player. After launch only the flag changes.
    /// </summary>
    public void unready()
    {
        if (!isServer)
        {
            if (NetworkClient.active & lobbyPlayerManager.localLobbyPlayer != null)
            {
                if (lobbyPlayerManager.localLobbyPlayer.GetComponent<NetworkLobbyPlayer>() != null) {
                    if (localPlayerIsReady)
                    {
                        localPlayerIsReady = false;
                        if (!launched)
                            lobbyPlayerManager.localLobbyPlayer.GetComponent<NetworkLobbyPlayer>().SendNotReadyToBeginMessage();
                    }
                }
            }
        }
    }
    /// <summary>
    /// Prunes destroyed entries from both ready lists, but only after every living player's
    /// reconnect has finished.
    /// </summary>
    public void EmptyLobbyList(){
        bool allReconnectsDone = true;
        foreach(GMData.GameTeamData a in GMData.GMDataScript.teamData){
            foreach(playerHP b in a.livingPlayers){
                if(b && !b.pc.cmds.reconnectCompleted){
                    allReconnectsDone = false;
                }
            }
        }
        if(allReconnectsDone){
            readyLobbyPlayerList.RemoveAll(ObjectIsNull);
            readyGamePlayerList.RemoveAll(ObjectIsNull);
        }
    }
    bool ObjectIsNull(GameObject g){
        return g == null;
    }
    /// <summary>
    /// Coroutine that hands lobby positions to game players. When cmds is the shared commands
    /// instance it runs for everyone, rebuilding observers and marking each connection ready for
    /// battle. Otherwise it only adds the given player's connection as an observer of each player.
    /// For each handled player it copies alias, captain and moderator flags, team and cosmetics,
    /// adds the player to the match team, and sends the team RPC, waiting one fixed update per
    /// player.
    /// </summary>
    public IEnumerator StaggerStart(commands cmds) {
        matchBegun = true;
        bool serverWide = cmds == commands.cmds;
        GameObject[] lobbyPlayers = readyLobbyPlayerList.ToArray();
        GameObject[] gamePlayers = readyGamePlayerList.ToArray();
        if(serverWide) {
            cmds.GetComponent<NetworkIdentity>().RebuildObservers(false);
        }
        for(int i = 0; i < lobbyPlayers.Length; i++) {
            var gpo = gamePlayers[i];
            var lpo = lobbyPlayers[i];
            if(gpo && lpo) {
                playerHP hp = gpo.GetComponent<playerHP>();
                lobbyPlayerManager lpm = lpo.GetComponent<lobbyPlayerManager>();
                // True for every player in the server-wide pass; otherwise only for the requesting
                // player's own entry.
                bool forServer = serverWide | hp.pc == cmds.pc;
                if(serverWide) {
                    var ni = hp.GetComponent<NetworkIdentity>();
                    NetworkManager.singleton.GetComponent<lobbyOverrides>().connectionsReadyForBattle.Add(hp.connectionToClient);
                    ni.RebuildObservers(false);
                }
                else {
                    hp.GetComponent<NetworkIdentity>().AddObserver(cmds.pc.connectionToClient);
                    hp.pc.cmds.auxiliaryCommands.GetComponent<NetworkIdentity>().AddObserver(cmds.pc.connectionToClient);
                }
                if(forServer) {
                    bool isCaptain = lpm.IsCaptain();
                    bool isMod = serverInfo.steamModerators.Contains(lpm.steamID) | serverInfo.steamAdmins.Contains(lpm.steamID);
                    hp.alias = lpm.alias;
                    hp.isCaptain = isCaptain;
                    hp.isMod = isMod;
                    hp.SetTeam(lpm.playerTeamNum, lpm.playerCaptainNum);
                    // Crew members take their captain's clan ID.
                    if(!isCaptain) {
                        lobbyPlayerManager captain = teamData.GetCaptain(lpm.playerTeamNum, lpm.playerCaptainNum);
                        if(captain) {
                            lpm.clanID = captain.clanID;
                        }
                    }
                    // The katana cosmetic is removed unless the player's Steam ID is one of the
                    // two listed IDs.
                    if(lpm.cosmeticLoadout != null && lpm.cosmeticLoadout.Contains(QuestManager.Cosmetic.katana)) {
                        if(lpm.steamID != 76561198006484825 && lpm.steamID != 76561198025177116) {
                            lpm.cosmeticLoadout.Remove(QuestManager.Cosmetic.katana);
                        }

                    }
                    hp.cosmeticLoadout = lpm.cosmeticLoadout;
                }
                if(forServer && lpm.playerTeamNum > -1){
                    GMData.GMDataScript.teamData[lpm.playerTeamNum].AddPlayerToTeam(hp);
                }
                

                // The requester's own entry is sent through the shared commands instance, and the
                // other entries through the requester's commands.
                if (cmds.pc == hp.pc)
                {
                    commands.cmds.RpcSetPlayerTeam(gpo, lpo, lpm.playerTeamNum, lpm.playerCaptainNum, hp.isCaptain, hp.isMod, QuestManager.GetIntLoadout(lpm.cosmeticLoadout), lpm.alias, lpm.clanID);
                }
                else
                {
                    cmds.RpcSetPlayerTeam(gpo, lpo, lpm.playerTeamNum, lpm.playerCaptainNum, hp.isCaptain, hp.isMod, QuestManager.GetIntLoadout(lpm.cosmeticLoadout), lpm.alias, lpm.clanID);
                }
                
                yield return new WaitForFixedUpdate();
            }
        }
        if(!initializedTeams)
        {
            initializedTeams = true;
        }
    }
    /// <summary>
    /// Ends the match only once. Winner -2 aborts: clients disconnect or go to the hangar, and the
    /// server refreshes the lobby at once. For any other winner, the server refreshes the lobby
    /// after 10 seconds.
    /// </summary>
    public void endDeathmatch(int winner) {
        if(!matchover) {
            matchover = true;
            RpcEndDeathmatchForPlayers(winner);
            if(winner == -2) {
                DMManager.mainMenu.refreshLobby();
                return;
            }
            StartCoroutine(DelayedEnd());
        }
    }
    /// <summary>
    /// Destroys the shared commands object together with this manager.
    /// </summary>
    private void OnDestroy()
    {
        if (commands.cmds)
        {
            Destroy(commands.cmds.gameObject);
        }
    }
    public IEnumerator DelayedToHangar() {
        yield return new WaitForSeconds(10);
        DMManager.mainMenu.toHangar();
    }
    public IEnumerator DelayedDC(NetworkConnection conn){
        yield return new WaitForSeconds(1);
        if(conn != null) {
            conn.Disconnect();
        }
    }
    IEnumerator DelayedEnd(){
        yield return new WaitForSeconds(10);
        DMManager.mainMenu.GetComponent<DMManager>().refreshLobby();
    }
    /// <summary>
    /// Server-only, capped at MaxAI objects tagged "ai". Fills the team's first empty slot with a
    /// spawned AI captain, set as captain without crew membership, and installs its ship so the
    /// mass counts. Then sets its position and redraws. A full team gets nothing.
    /// </summary>
    public void AddAI(int team){
        if (!isServer || GameObject.FindGameObjectsWithTag("ai").Length >= MaxAI) return;
        for (int i = 0; i < shipsPerTeam; i++) {
            if (teamData.GetCaptain(team, i) == null) {
                GameObject ai = Instantiate(AIPlayer);
                AILobbyPlayer ap = ai.GetComponent<AILobbyPlayer>();
                ap.teamNum = team;
                ap.captainNum = i;
                NetworkServer.Spawn(ai);
                teamData.PromoteCaptain(ai.GetComponent<lobbyPlayerManager>(), team, i);
                teamData.SwapShip(ap.GetShipSave(), team, i);
                ai.GetComponent<lobbyPlayerManager>().setPosition(i, team);
                configureAICaptainSlot(true, team, i);
                UpdateMassBalance();
                return;
            }
        }
    }
    /// <summary>
    /// Changes the local captain's share within 0 to maxShares, saving the result in PlayerPrefs
    /// and sending it to the server. Example: shares 5 with mod +1 would make 6 and are refused.
    /// </summary>
    public void ChangeCaptainShare(int mod)
    {
        if (!GMData.GameModeCanSetShares(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Shares cannot be changed in this game mode.", null, Color.red);
            return;
        }
        if (!lobbyPlayerManager.localLobbyPM.IsCaptain())
        {
            ChatManager.chatManager.AddMessage("Only the captain can change shares.", null, Color.red);
            return;
        }
        if(lobbyPlayerManager.localLobbyPM.captainShares + mod > maxShares)
        {
            ChatManager.chatManager.AddMessage("Shares cannot be greater than 5.", null, Color.red);
            return;
        }
        if (lobbyPlayerManager.localLobbyPM.captainShares + mod < 0)
        {
            ChatManager.chatManager.AddMessage("Shares cannot be less than 0.", null, Color.red);
            return;
        }
        PlayerPrefs.SetInt("captainShares", lobbyPlayerManager.localLobbyPM.captainShares + mod);
        lobbyPlayerManager.localLobbyPM.CmdSetShares(lobbyPlayerManager.localLobbyPM.captainShares + mod, true);
    }
    /// <summary>
    /// Same as ChangeCaptainShare for the crew share; the false flag marks the value sent as the
    /// crew share.
    /// </summary>
    public void ChangeCrewShare(int mod)
    {
        if (!GMData.GameModeCanSetShares(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Shares cannot be changed in this game mode.", null, Color.red);
            return;
        }
        if (!lobbyPlayerManager.localLobbyPM.IsCaptain())
        {
            ChatManager.chatManager.AddMessage("Only the captain can change shares.", null, Color.red);
            return;
        }
        if (lobbyPlayerManager.localLobbyPM.crewShares + mod > maxShares)
        {
            ChatManager.chatManager.AddMessage("Shares cannot be greater than 5.", null, Color.red);
            return;
        }
        if (lobbyPlayerManager.localLobbyPM.crewShares + mod < 0)
        {
            ChatManager.chatManager.AddMessage("Shares cannot be less than 0.", null, Color.red);
            return;
        }
        PlayerPrefs.SetInt("crewShares", lobbyPlayerManager.localLobbyPM.crewShares + mod);
        lobbyPlayerManager.localLobbyPM.CmdSetShares(lobbyPlayerManager.localLobbyPM.crewShares + mod, false);
    }
    public void UpdateShareUI(int crewShares, int captainShares)
    {
        captainSharesText.text = captainShares.ToString();
        crewSharesText.text = crewShares.ToString();
    }
    /// <summary>
    /// Winner 0 shows a blue win and any other nonnegative winner a red win; negative winners other
    /// than -2 show no popup. Players in game return to the hangar after 10 seconds.
    /// </summary>
    [ClientRpc]
    private void RpcEndDeathmatchForPlayers(int winner){
        if(winner == -2) {
            if(SceneManager.GetActiveScene().name == "multiplayerLobby") {
                DMManager.mainMenu.disconnect();
                return;
            }
            DMManager.mainMenu.toHangar();
            return;
        }
        if(playercontrol.localPC) {
            StartCoroutine(DelayedToHangar());
            if(winner >= 0) {
                UI_HUDManager.HUDCanvas.QuestCompletePopup(winner == 0 ? "Blue Team Wins" : "Red Team Wins", "Returning to hangar", "");
            }
            GMData.GMDataScript.AlterTeam(winner);
        }
    }
    /// <summary>
    /// Spawns only the first object tagged "ai" and returns false; returns true once none is found,
    /// so each call handles at most one AI.
    /// </summary>
    public bool SpawnAIShips()
    {
        GameObject[] ais = GameObject.FindGameObjectsWithTag("ai");
        int i = 0;

        if (i < ais.Length)
        {
            ais[i].GetComponent<AILobbyPlayer>().SpawnInShip();
            return false;
        }
        else
            return true;
    }
    /// <summary>
    /// Fort picked in the tile selector. Verification runs as a coroutine and reports to the local
    /// lobby player's fort callback.
    /// </summary>
    private void PlayerSelectFort(SaveData3 fortSave)
    {
        ChatManager.chatManager.AddMessage("Fort selected. Performing verification.");
        StartCoroutine(AirshipGenerator.IndependentVerification(fortSave, lobbyPlayerManager.localLobbyPM, GetMapData().allowWaterCraft, GetMapData().allowLandships, AirshipGenerator.BuildType.fortress, lobbyPlayerManager.localLobbyPM.ClientFortVerificationComplete));
    }
    /// <summary>
    /// Activates exactly one ExpeditionMenus entry by index and prepares it. On an in-game client,
    /// menu 2 hides the main menu instead. Menu 4 shows the fort or siege ship button according to
    /// the player's game mode. Menu 3 sets the tile selector for ships. Menu 6 sets it for forts,
    /// when the mode allows forts, and then shows menu 3. An index outside the array deactivates
    /// every menu.
    /// </summary>
    public void EMShowMenu(int m) {
        if (m == 2 & isClient && GMData.GMDataScript) {
            DMManager.mainMenu.allUIObjects.SetActive(false);
            DMManager.mainMenu.gameObject.SetActive(false);
            return;
        }
        if (m == 4 & isClient)
        {
            switch (lobbyPlayerManager.localLobbyPM.GetGameMode())
            {
                case 0:
                    {
                        if (GetMapData().allowForts)
                        {
                            fortSelectButton.SetActive(true);
                            siegeShipSelectButton.SetActive(false);
                        }
                        else
                        {
                            fortSelectButton.SetActive(false);
                            siegeShipSelectButton.SetActive(false);
                        }
                    }
                    break;
                case 1:
                    {
                        fortSelectButton.SetActive(false);
                        siegeShipSelectButton.SetActive(true);
                    }
                    break;
                case 4:
                    {
                        fortSelectButton.SetActive(false);
                        siegeShipSelectButton.SetActive(false);
                    }
                    break;
            }
        }
        if (m == 3) {
            tileSelector.shipSelectedCallback = SwapShip;
            shipSelectButtonText.text = "Select Ship";
            shipSelectHeaderText.text = "Ship Cost";
            tileSelector.fortMode = false;
            tileSelector.shipsOnly = true;
            tileSelector.fortsOnly = false;
            tileSelector.refresh = true;
        }
        if (m == 6) {
            if (!GMData.GameModeCanUseFort(lobbyPlayerManager.localLobbyPM.GetGameMode()))
            {
                ChatManager.chatManager.AddMessage("A fort cannot be selected in this mode.", null, Color.red);
                return;
            }
            tileSelector.shipSelectedCallback = PlayerSelectFort;
            tileSelector.fortMode = true;
            tileSelector.shipsOnly = false;
            tileSelector.fortsOnly = true;
            tileSelector.refresh = true;
            shipSelectButtonText.text = "Select Fort";
            shipSelectHeaderText.text = "Fort + Ship Cost";
            m = 3;
        }
        for(int i = 0; i < ExpeditionMenus.Length; i++) {
            if (ExpeditionMenus[i] && ExpeditionMenus[i].activeSelf != (i == m))
            {
                ExpeditionMenus[i].SetActive(i == m);
            }
        }
    }
    public void RequestShowSiegeShipSelectMenu()
    {
        if (lobbyPlayerManager.localLobbyPM.IsCaptain())
        {
            EMShowMenu(2);
        }
        else
            ChatManager.chatManager.AddMessage("Only the castellan can select a ship.", null, Color.red);
    }
    public void RequestShowFortSelectMenu()
    {
        if (lobbyPlayerManager.localLobbyPM.IsCaptain())
        {
            lobbyPlayerManager.localLobbyPM.CmdRequestSpawnFort();
        }
        else
            ChatManager.chatManager.AddMessage("Only the captain can select a fort.", null, Color.red);
    }
    /// <summary>
    /// Menu 5 opens only for captains.
    /// </summary>
    public void ShowContractsMenu()
    {
        if (lobbyPlayerManager.localLobbyPM.IsCaptain())
        {
            EMShowMenu(5);
        }
        else
            ChatManager.chatManager.AddMessage("Only the captain can select a contract.", null, Color.red);
    }
    /// <summary>
    /// Forwards the name to the server browser when one exists.
    /// </summary>
    public void SetServerName(string n) {
        if(ServerBrowser.sb) {
            ServerBrowser.sb.SetServerName(n);
        }
    }
}
