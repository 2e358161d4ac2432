/*
 * Finds game servers through the Steam matchmaking server list and hosts this instance as a Steam
 * game server. A timer in Update calls GetSteamLobbyList, whose coroutine starts a
 * ServerListRequest. Each server that answers gets a GetServerDetails coroutine, which sends a
 * RulesResponse query, retries failures and merges the results into steamServers by IP. The
 * getting flag and outstandingRulesRequests are shared by these paths, so only one list refresh
 * runs at a time and pending queries can be cancelled on a new refresh or on destroy. Hosting goes
 * through RegisterServerToList, which starts the game's host and then sets up a dedicated or
 * non-dedicated Steam game server that publishes matchLength, checkInTime and version key values.
 * The server name is kept in a JSON settings file under the persistent data path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Steamworks;
using TMPro;
using UnityEngine.Networking;
using System.IO;

public class ServerBrowser : MonoBehaviour
{
    public bool autoHost;
    public string serverHosterIP;
    public string myIP;
    public string myServName;
    public bool ig;
    public CSteamID mylobbyID;
    /// <summary>
    /// True while a server list refresh is running. It blocks new refreshes in
    /// GetSteamLobbyListAsync and is cleared by OnRefreshComplete, by the 250-step wait limit or by
    /// the 20-second timeout in Update.
    /// </summary>
    bool getting;
    int destinationServer;
    /// <summary>
    /// Public IP taken when the Steam game server starts; LobbyCreated reads it to point the new
    /// lobby at this server.
    /// </summary>
    SteamIPAddress_t hoip;
    public CSteamID subLobbyID;
    public bool hostPublic = true;
    float gettingTimer;
    float refreshTimer;
    /// <summary>
    /// Seconds between automatic list refreshes in Update while no network session is active.
    /// </summary>
    [SerializeField]
    float refreshTime = 30.0f;
    public List<steamServer> steamServers = new List<steamServer>();

    /// <summary>
    /// Singleton set in Awake; a second instance destroys its own GameObject.
    /// </summary>
    public static ServerBrowser sb;
    ServerListRequest   slr;
    /// <summary>
    /// Rules and ping queries still pending, kept so they can be cancelled when a new refresh
    /// starts or this object is destroyed.
    /// </summary>
    List<SteamServerBrowserResponse> outstandingRulesRequests = new List<SteamServerBrowserResponse>();

    /// <summary>
    /// Set only by InitSteamServer; decides whether OnDestroy and OnApplicationQuit log off and
    /// shut down the game server.
    /// </summary>
    bool hostedDedicatedServer;
    /// <summary>
    /// One entry of the browser list. Once the rules query completes, checkInTime holds the
    /// estimated seconds left in the match, not the raw check-in time. ping stays 500 unless a
    /// PingResponse reports a value.
    /// </summary>
    [System.Serializable]
    public class steamServer
    {
        public gameserveritem_t server;
        public float checkInTime;
        public float matchLength;
        public int sc;
        public string ip;
        public int playerCount;
        public string version = string.Empty;
        public int ping = 500;
        public string map = "None";
    }

    /// <summary>
    /// Parallel arrays where index i in each array describes the same server. len is taken from
    /// IPs, so the other arrays are read as if they were at least as long.
    /// </summary>
    [System.Serializable]
    public class AllServers
    {
        public string[] IPs;
        public string[] names;
        public float[] timers;
        public int[] playerCount;
        public CSteamID[] lobbyIDs;
        public int len
        {
            get
            {
                return IPs.Length;
            }
        }
        public AllServers(int size)
        {
            IPs = new string[size];
            names = new string[size];
            timers = new float[size];
            playerCount = new int[size];
            lobbyIDs = new CSteamID[size];
        }
        public AllServers()
        {
            IPs = new string[0];
            names = new string[0];
            timers = new float[0];
            playerCount = new int[0];
            lobbyIDs = new CSteamID[0];
        }
        /// <summary>
        /// Single-entry form; playerCount and lobbyIDs are left unassigned.
        /// </summary>
        public AllServers(string IP, string name)
        {
            this.IPs = new string[1];
            this.IPs[0] = IP;
            this.names = new string[1];
            this.names[0] = name;
            this.timers = new float[1];
        }

        /// <summary>
        /// Copies count entries starting at index and shortens count when it runs past the end. For
        /// example, with len 5, index 3 and count 4, the check gives -2 and count is clamped to 2.
        /// Only names, IPs and timers are copied.
        /// </summary>
        public AllServers GetSubset(int index, int count)
        {
            if (len - index - count < 0)
            {
                count = Mathf.Clamp(count, 0, Mathf.Max(0, len - index));
            }
            AllServers sub = new AllServers(count);

            for (int i = 0; i < count; i++)
            {
                sub.names[i] = this.names[index + i];
                sub.IPs[i] = this.IPs[index + i];
                sub.timers[i] = this.timers[index + i];
            }

            return sub;
        }

        /// <summary>
        /// Fills names with a fixed placeholder and IPs with random numbers from 0 to 59999 as
        /// text, leaving timers at zero; playerCount and lobbyIDs are not resized.
        /// </summary>
        public void CreateDummy(int size)
        {
            IPs = new string[size];
            names = new string[size];
            timers = new float[size];
            for (int i = 0; i < size; i++)
            {
                names[i] = "nejqwEjnrve";
                IPs[i] = UnityEngine.Random.Range(0, 60000).ToString();
            }
        }

        /// <summary>
        /// Works in three stages. An existing entry with the same IP gets its name and timer
        /// updated. Otherwise the first null or empty IP slot is filled. Otherwise the arrays grow
        /// by ten.
        /// </summary>
        public void Add(string ip, string name, float timer)
        {
            for (int i = 0; i < len; i++)
            {
                if (IPs[i] == ip)
                {
                    timers[i] = timer;
                    names[i] = name;
                    return;
                }
            }

            for (int i = 0; i < len; i++)
            {
                if (IPs[i] != "" && IPs[i] != null)
                {
                    continue;
                }
                else
                {
                    IPs[i] = ip;
                    names[i] = name;
                    timers[i] = timer;
                    return;
                }
            }

            // Growth path example: with len 3 and all slots used, the new arrays hold 13 entries.
            // The new server goes to index 3 with timer 0, and indices 4 to 12 stay empty for
            // later calls to fill through the second loop.
            string[] ni = new string[len + 10];
            string[] nn = new string[len + 10];
            float[] nt = new float[len + 10];
            IPs.CopyTo(ni, 0);
            names.CopyTo(nn, 0);
            if (timers != null)
                timers.CopyTo(nt, 0);
            ni[len] = ip;
            nn[len] = name;
            nt[len] = 0;

            IPs = new string[len + 10];
            names = new string[len + 10];
            timers = new float[len + 10];
            ni.CopyTo(IPs, 0);
            nn.CopyTo(names, 0);
            nt.CopyTo(timers, 0);
        }
    }
    /// <summary>
    /// Common base so ping and rules queries can share the outstanding list and
    /// CleanUpRulesRequest.
    /// </summary>
    public class SteamServerBrowserResponse
    {
        public ServerBrowser sb;
        public HServerQuery query;
    }
    public class RulesResponse : SteamServerBrowserResponse
    {
        public bool responseComplete;
        public bool responseFailed;
        public steamServer ss;
        public ISteamMatchmakingRulesResponse rules;
        

        /// <summary>
        /// Called for each rule key the server reports; only matchLength, checkInTime and version
        /// are stored. float.TryParse writes 0 when parsing fails, so an unparsable value gives 0,
        /// not the 10000 default.
        /// </summary>
        public void OnRulesResponse(string key, string val)
        {
            switch(key)
            {
                case "matchLength":

                    float len = 10000;
                    switch (val)
                    {
                        case "300":
                            ss.server.SetServerName(ss.server.GetServerName());
                            float.TryParse(val, out len);
                            ss.matchLength = len;
                            break;
                        // The text "Loading" is stored as 301 seconds.
                        case "Loading":
                            ss.server.SetServerName(ss.server.GetServerName());
                            ss.matchLength = 301;
                            break;
                        default:
                            ss.server.SetServerName(ss.server.GetServerName());
                            float.TryParse(val, out len);
                            ss.matchLength = len;
                            break;
                    }
                    break;
                case "checkInTime":
                    float time = 10000;
                    float.TryParse(val, out time);
                    ss.checkInTime = time;
                    break;
                case "version":
                    ss.version = val;
                    break;
            }
        }
        /// <summary>
        /// Marks failure without setting responseComplete; GetServerDetails checks responseFailed
        /// after its wait to decide whether to retry.
        /// </summary>
        public void OnRulesNoResponse()
        {
            this.responseFailed = true;
            SteamMatchmakingServers.CancelServerQuery(this.query);
        }
        public void OnRulesResponseComplete()
        {
            // Turns the two rules into remaining seconds. With matchLength 300, a checkInTime of
            // 1000 and the current UTC time of day at 1100 seconds, 300 - (1100 - 1000) leaves
            // 200.
            ss.checkInTime = ss.matchLength - ((float)DateTime.UtcNow.TimeOfDay.TotalSeconds - ss.checkInTime);
            responseComplete = true;
            sb.CleanUpRulesRequest(this);
        }
        public RulesResponse(steamServer ss, ServerBrowser sb)
        {
            this.ss = ss;
            this.sb = sb;
            // The three callbacks receive the server's rules; the query goes to the IP and query
            // port from the list entry.
            this.rules = new ISteamMatchmakingRulesResponse(OnRulesResponse, OnRulesNoResponse, OnRulesResponseComplete);
            this.query = SteamMatchmakingServers.ServerRules(ss.server.m_NetAdr.GetIP(), ss.server.m_NetAdr.GetQueryPort(), this.rules);
        }
    }

    public class PingResponse : SteamServerBrowserResponse
    {
        public bool responseComplete;
        public bool responseFailed;
        public steamServer ss;
        public ISteamMatchmakingPingResponse response;

        public void OnServerRespond(gameserveritem_t gsi)
        {
            ss.ping = gsi.m_nPing;
            responseComplete = true;
            Debug.Log(ss.ping);
            sb.CleanUpRulesRequest(this);
        }
        /// <summary>
        /// Sets both flags, so a waiter polling responseComplete stops on failure as well.
        /// </summary>
        public void OnServerFailedToRespond()
        {
            Debug.Log("no response");
            responseFailed = true;
            responseComplete = true;

            SteamMatchmakingServers.CancelServerQuery(this.query);
        }

        public PingResponse(steamServer ss, ServerBrowser sb)
        {
            this.ss = ss;
            this.sb = sb;
            Debug.Log(ss.server.m_NetAdr.GetIP());
            response = new ISteamMatchmakingPingResponse(OnServerRespond, OnServerFailedToRespond);
            // Pings port 7777, the game port the hosting code registers, rather than the entry's
            // query port.
            query = SteamMatchmakingServers.PingServer(ss.server.m_NetAdr.GetIP(), 7777, response);

        }

    }
    [System.Serializable]
    public class ServerListRequest
    {

        ISteamMatchmakingServerListResponse m_ServerListResponse;
        ServerBrowser sb;
        public bool refreshComplete;

        public HServerListRequest query;

        /// <summary>
        /// Starts an internet server list query for app ID 647740 with no filters; results arrive
        /// through the three callbacks.
        /// </summary>
        public ServerListRequest(ServerBrowser sb)
        {
            this.sb = sb;
            m_ServerListResponse = new ISteamMatchmakingServerListResponse(OnServerResponded, OnServerFailedToRespond, OnRefreshComplete);

            query = SteamMatchmakingServers.RequestInternetServerList((AppId_t)647740, new MatchMakingKeyValuePair_t[0], 0, m_ServerListResponse);

        }
        /// <summary>
        /// Builds a browser entry from the server details at index sc and starts a rules query for
        /// it at retry depth 0.
        /// </summary>
        public void OnServerResponded(HServerListRequest req, int sc)
        {
            steamServer ss = new steamServer();
            gameserveritem_t gsi = SteamMatchmakingServers.GetServerDetails(req, sc);
            ss.sc = sc;
            ss.server = gsi;
            ss.ip = ServerBrowser.ipToString(gsi.m_NetAdr.GetIP());
            ss.playerCount = gsi.m_nPlayers;
            ss.map = gsi.GetMap();
            sb.StartCoroutine(sb.GetServerDetails(ss, 0));

        }
        public void OnServerFailedToRespond(HServerListRequest req, int sc)
        {

        }
        /// <summary>
        /// Clears getting so the next refresh can run, then releases the request. Cancel also sets
        /// refreshComplete, which ends the wait loop in GetSteamLobbyListAsync.
        /// </summary>
        public void OnRefreshComplete(HServerListRequest req, EMatchMakingServerResponse resp)
        {
            sb.getting = false;
            this.Cancel();
        }

        /// <summary>
        /// Both OnRefreshComplete and GetSteamLobbyListAsync reach this; callers check
        /// refreshComplete to avoid cancelling twice.
        /// </summary>
        public void Cancel()
        {
            refreshComplete = true;
            SteamMatchmakingServers.ReleaseRequest(query);
            SteamMatchmakingServers.CancelQuery(query);
        }
            
    }

    private void Awake()
    {
        if (sb)
        {
            Destroy(gameObject);
            return;
        }

        sb = this;
        // Loads only the server name from the JSON settings file; if the file is missing, a
        // default one is written.
        if (File.Exists(Application.persistentDataPath + "/ServerSettings.txt"))
        {
            string json = File.ReadAllText(Application.persistentDataPath + "/ServerSettings.txt");
            ServerInfo si = JsonUtility.FromJson<ServerInfo>(json);
            this.myServName = si.name;
        }
        else
        {
            this.WriteNewConfig("New Airmen Server");
        }
        
    }
    private void Start()
    {
        NetworkTransport.Shutdown();
        DontDestroyOnLoad(gameObject);
        // Starts the timer 0.1 seconds short of refreshTime, so with the default of 30 the first
        // refresh runs about 0.1 seconds after Start.
        this.refreshTimer  = this.refreshTime - 0.1f;
    }

    /// <summary>
    /// Creates the settings file with name n, or rewrites the name in the existing file while
    /// keeping its other ServerInfo fields. It updates myServName in both cases.
    /// </summary>
    private void WriteNewConfig(string n = "New Airmen Server")
    {
        if (!File.Exists(Application.persistentDataPath + "/ServerSettings.txt"))
        {
            ServerInfo si = new ServerInfo();
            si.name = n;
            string json = JsonUtility.ToJson(si, true);
            FileStream fs = File.Create(Application.persistentDataPath + "/ServerSettings.txt");
            fs.Close();
            File.WriteAllText(Application.persistentDataPath + "/ServerSettings.txt", json);
            this.myServName = si.name;
        }
        else
        {
            string json = File.ReadAllText(Application.persistentDataPath + "/ServerSettings.txt");
            ServerInfo si = JsonUtility.FromJson<ServerInfo>(json);
            si.name = n;
            this.myServName = si.name;
            json = JsonUtility.ToJson(si, true);
            File.WriteAllText(Application.persistentDataPath + "/ServerSettings.txt", json);
        }
    }
    
    public void TogglePublicHost(bool state)
    {
        this.hostPublic = state;
    }

    public void OnLobbyCreated(LobbyCreated_t lob)
    {
        Debug.Log(Steamworks.SteamGameServer.GetPublicIP());
        SteamIPAddress_t ip = Steamworks.SteamGameServer.GetPublicIP();

        // GetAddressBytes returns bytes in network order. Reading them with BitConverter and then
        // applying NetworkToHostOrder gives a value whose highest byte is the first octet, the
        // layout ipToString reads back.
        uint ipT = (uint)System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.ToIPAddress().GetAddressBytes(), 0));

        //host normal lobby
        this.mylobbyID = (CSteamID)lob.m_ulSteamIDLobby;
        
        SteamMatchmaking.SetLobbyGameServer((CSteamID)lob.m_ulSteamIDLobby, ipT, 7777, CSteamID.Nil);
        // The lobby name has a slash between server name and version only when GMData is absent.
        if (GMData.GMDataScript == null)
        {
            SteamMatchmaking.SetLobbyData(this.mylobbyID, "name", this.myServName + "/" + DMTeamManager.DMTM.version);
            SteamMatchmaking.SetLobbyData(this.mylobbyID, "matchLength", "300");
        }
        else
        {
            SteamMatchmaking.SetLobbyData(this.mylobbyID, "name", this.myServName + DMTeamManager.DMTM.version);
            SteamMatchmaking.SetLobbyData(this.mylobbyID, "matchLength", GMData.GMDataScript.matchLength.ToString());
        }
        // checkInTime is UTC seconds since midnight; clients subtract it from their own clock in
        // OnRulesResponseComplete.
        SteamMatchmaking.SetLobbyData(this.mylobbyID, "checkInTime", ((float)System.DateTime.UtcNow.TimeOfDay.TotalSeconds).ToString());
        SteamMatchmaking.SetLobbyData(this.mylobbyID, "version", DMTeamManager.DMTM.version);
        
    }
    public void OnGameCreated(LobbyGameCreated_t lob)
    {
        Debug.Log("game ip:" + lob.m_unIP);
    }

    /// <summary>
    /// Reads the highest byte as the first octet: 0xC0A80001 gives 192.168.0.1.
    /// </summary>
    public static string ipToString(uint ip)
    {
        uint[] ips = new uint[] { (ip & 255), (ip >> 8) & 255, (ip >> 16) & 255, (ip >> 24) & 255 };
        return ips[3] + "." + ips[2] + "." + ips[1] + "." + ips[0];
    }

    public void GetSteamLobbyList()
    {
        if (SteamManager.SafeInstance && SteamManager.Initialized)
            StartCoroutine(GetSteamLobbyListAsync());
    }

    /// <summary>
    /// Sends one rules query and polls it for up to 2000 frames, stopping early only on completion.
    /// On failure it retries through a new coroutine with depth + 1, and each retry first waits one
    /// fixed step. Depths 0 to 3 allow at most four attempts. A completed query is merged into
    /// steamServers, and the browser buttons are redrawn if the menu UI exists.
    /// </summary>
    IEnumerator GetServerDetails(steamServer steamServer, int depth)
    {
        if (depth > 0)
        {
            yield return new WaitForFixedUpdate();
        }
        RulesResponse rr = new RulesResponse(steamServer, this);
        outstandingRulesRequests.Add(rr);
        for (int i = 0; i < 2000; i++)
        {
            if (rr.responseComplete)
            {
                break;
            }
            yield return true;
        }
        if (rr.responseFailed)
        {
            Debug.Log(steamServer.ip + " failed");
            if (depth < 3)
            {
                StartCoroutine(GetServerDetails(steamServer, depth + 1));
            }
        }
        else if (rr.responseComplete)
        {
            this.AssimilateIntoServerList(rr.ss);
            if (DMManager.mainMenu && DMManager.mainMenu.serverBrowserUI)
            { 
                DMManager.mainMenu.serverBrowserUI.RedrawButtons();
            }
            
        }
        // Runs on every outcome; removing a request that OnRulesResponseComplete already removed
        // does nothing.
        this.CleanUpRulesRequest(rr);
    }

    /// <summary>
    /// Entries are matched by IP string and updated in place, so the object already in the list is
    /// kept; ping is not copied.
    /// </summary>
    void AssimilateIntoServerList(steamServer ss)
    {
        
        foreach(steamServer x in steamServers)
        {
            if (x.ip == ss.ip)
            {
                x.checkInTime = ss.checkInTime;
                x.ip = ss.ip;
                x.matchLength = ss.matchLength;
                x.playerCount = ss.playerCount;
                x.sc = ss.sc;
                x.server = ss.server;
                x.version = ss.version;
                x.map = ss.map;
                return;
            }
        }
        steamServers.Add(ss);
    }

    /// <summary>
    /// Returns right after Remove, because continuing the foreach over a changed list would throw.
    /// </summary>
    public void RemoveServer(string ip)
    {
        foreach (steamServer x in steamServers)
        {
            if (x.ip == ip)
            {
                steamServers.Remove(x);
                return;
            }
        }
    }
    void CleanUpRulesRequest(SteamServerBrowserResponse rules)
    {
        SteamMatchmakingServers.CancelServerQuery(rules.query);
        outstandingRulesRequests.Remove(rules);
    }

    /// <summary>
    /// Pending Steam queries are cancelled only while Steam is initialised; the game server is shut
    /// down only if InitSteamServer ran.
    /// </summary>
    private void OnDestroy()
    {
        if (SteamManager.SafeInstance && SteamManager.Initialized)
        {
            if (slr != null && !slr.refreshComplete)
                slr.Cancel();
            foreach (SteamServerBrowserResponse rr in outstandingRulesRequests)
            {
                SteamMatchmakingServers.CancelServerQuery(rr.query);
            }
        }
        if (hostedDedicatedServer)
        {
            SteamGameServer.LogOff();
            GameServer.Shutdown();
        }
    }

    void OnApplicationQuit()
    {
        if (hostedDedicatedServer)
        {
            SteamGameServer.LogOff();
            GameServer.Shutdown();
        }
    }
    /// <summary>
    /// Does nothing while getting is set. Otherwise it cancels outstanding queries and any
    /// unfinished list request, then waits up to 250 fixed steps for the new request to finish. On
    /// timeout it cancels the request and clears getting itself.
    /// </summary>
    IEnumerator GetSteamLobbyListAsync()
    {
        if (!getting)
        {
            // Also resets the Update timer, so a manual refresh pushes the next automatic one back
            // by a full refreshTime.
            this.refreshTimer = 0.0f;
            foreach (SteamServerBrowserResponse r in outstandingRulesRequests)
            {
                SteamMatchmakingServers.CancelServerQuery(r.query);
            }
            outstandingRulesRequests.Clear();
            if (slr != null && !slr.refreshComplete)
            {
                slr.Cancel();
            }
            getting = true;
            slr = new ServerListRequest(this);

            for (int i = 0; i < 250; i++)
            {
                yield return new WaitForFixedUpdate();
                if (slr.refreshComplete)
                {
                    yield break;
                }
            }

            slr.Cancel();
            getting = false;
        }
    }

    public void SteamServerConnect(SteamServersConnected_t d)
    {
        print("connect success");
    }

    public void SteamServerConnectFail(SteamServerConnectFailure_t d)
    {
        print("connect fail");
    }

    public void SteamServerDisconnect(SteamServersDisconnected_t d)
    {
        print("disconnect");
    }

    /// <summary>
    /// Dedicated hosting: logs on before setting server properties, marks the server as dedicated,
    /// and sets hostedDedicatedServer so the shutdown code logs off. mylobbyID is reused to hold
    /// the game server's Steam ID.
    /// </summary>
    void InitSteamServer()
    {
        Debug.Log(GameServer.Init(0, 27015, 7777, 27016, EServerMode.eServerModeAuthentication, "1.0.0.0"));
        SteamGameServer.LogOnAnonymous();
        this.hoip = SteamGameServer.GetPublicIP();
        DMManager.mainMenu.startedSteamServer = true;
        Debug.Log(DMManager.mainMenu.startedSteamServer);

        SteamGameServer.EnableHeartbeats(true);
        SteamGameServer.SetDedicatedServer(true);
        SteamGameServer.SetMapName("Archipelago");
        SteamGameServer.SetGameDescription("Airmen");
        SteamGameServer.SetMaxPlayerCount(40);
        SteamGameServer.SetModDir("Airmen");
        SteamGameServer.SetProduct("Airmen");
        SteamGameServer.SetServerName(this.myServName);
        SteamGameServer.SetKeyValue("matchLength", "300");
        SteamGameServer.SetKeyValue("checkInTime", ((float)DateTime.UtcNow.TimeOfDay.TotalSeconds).ToString());
        SteamGameServer.SetKeyValue("version", DMTeamManager.DMTM.version);

        this.mylobbyID = SteamGameServer.GetSteamID();
        this.hostedDedicatedServer = true;
    }
    /// <summary>
    /// Sets the same properties as InitSteamServer but without the dedicated flag, and logs on
    /// after the key values are set. The chat game lobby is bound to this server three seconds
    /// later.
    /// </summary>
    void InitSteamServerNonDedicated()
    {
        Debug.Log(GameServer.Init(0, 27015, 7777, 27016, EServerMode.eServerModeAuthentication, "1.0.0.0"));
        this.hoip = SteamGameServer.GetPublicIP();
        DMManager.mainMenu.startedSteamServer = true;
        Debug.Log(DMManager.mainMenu.startedSteamServer);

        SteamGameServer.EnableHeartbeats(true);
        SteamGameServer.SetMapName("Archipelago");
        SteamGameServer.SetGameDescription("Airmen");
        SteamGameServer.SetMaxPlayerCount(40);
        SteamGameServer.SetModDir("Airmen");
        SteamGameServer.SetProduct("Airmen");
        SteamGameServer.SetServerName(this.myServName);
        SteamGameServer.SetKeyValue("matchLength", "300");
        SteamGameServer.SetKeyValue("checkInTime", ((float)DateTime.UtcNow.TimeOfDay.TotalSeconds).ToString());
        SteamGameServer.SetKeyValue("version", DMTeamManager.DMTM.version);
        SteamGameServer.LogOnAnonymous();

        this.mylobbyID = SteamGameServer.GetSteamID();
        StartCoroutine(this.DelayJoinServerLobby());
    }
    /// <summary>
    /// Points the chat manager's game lobby at this server's public IP, port 7777 and Steam ID, and
    /// tags it with gm set to battle.
    /// </summary>
    IEnumerator DelayJoinServerLobby()
    {
        yield return new WaitForSeconds(3);
        SteamIPAddress_t ip = Steamworks.SteamGameServer.GetPublicIP();
        uint ipT = (uint)System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.ToIPAddress().GetAddressBytes(), 0));
        SteamMatchmaking.SetLobbyGameServer(ChatManager.chatManager.gameLobbyID, ipT, 7777, mylobbyID);
        SteamMatchmaking.SetLobbyData(ChatManager.chatManager.gameLobbyID, "gm", "battle");
    }
    /// <summary>
    /// Joins the newly created lobby and binds it to the address saved in hoip, so it depends on
    /// one of the InitSteamServer methods having set hoip first.
    /// </summary>
    public void LobbyCreated(LobbyCreated_t result)
    {
        ChatManager.chatManager.AddMessage("Game Lobby Created!", null, Color.gray, FontStyles.Italic);
        SteamMatchmaking.JoinLobby((CSteamID)result.m_ulSteamIDLobby);
        this.subLobbyID = (CSteamID)result.m_ulSteamIDLobby;
        uint ipT = (uint)System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(this.hoip.ToIPAddress().GetAddressBytes(), 0));
        SteamMatchmaking.SetLobbyGameServer(this.subLobbyID, ipT, 7777, this.mylobbyID);
    }
    /// <summary>
    /// Republishes matchLength together with a fresh checkInTime, so clients compute the remaining
    /// time from the new values.
    /// </summary>
    public void UpdateMetadata(string matchLength)
    {
        if (DMManager.mainMenu.startedSteamServer)
        {
            SteamGameServer.SetKeyValue("matchLength", matchLength);
            SteamGameServer.SetKeyValue("checkInTime", ((float)DateTime.UtcNow.TimeOfDay.TotalSeconds).ToString());
        }
    }
    /// <summary>
    /// Stores the public-host choice in PlayerPrefs and starts hosting through DMManager in both
    /// cases. Only a public host starts a Steam game server: the non-dedicated form when the
    /// running app ID is 647740, and the dedicated form otherwise.
    /// </summary>
    public void RegisterServerToList()
    {
        if (this.hostPublic)
        {
            PlayerPrefs.SetInt("public host", 1);
            DMManager.mainMenu.GetComponent<DMManager>().host();
            if (SteamManager.SafeInstance && SteamUtils.GetAppID().m_AppId == 647740u)
            {
                Debug.Log("nonded");
                InitSteamServerNonDedicated();
            }
            else
            {
                InitSteamServer();
            }
        }
        else
        {
            PlayerPrefs.SetInt("public host", 0);
            DMManager.mainMenu.GetComponent<DMManager>().host();
        }
    }

    private void Update()
    {
        // Automatic refreshes run only while no network session is active.
        if (!NetworkManager.singleton || !NetworkManager.singleton.isNetworkActive)
        {
            refreshTimer += Time.deltaTime;
            if (refreshTimer > refreshTime)
            {
                refreshTimer = 0.0f;
                this.GetSteamLobbyList();
            }
        }
        // A refresh flagged as running for more than 20 seconds is treated as over, and getting is
        // cleared so a new one can start.
        if (getting)
        {
            gettingTimer += Time.deltaTime;
            if (gettingTimer > 20.0f)
            {
                gettingTimer = 0.0f;
                getting = false;
            }
        }
        else
        {
            gettingTimer = 0.0f;
        }
    }

    //Server side stuff
    public void SetServerName(string servName)
    {
        // Saves the name both to PlayerPrefs and to the settings file, which Awake reads on the
        // next start.
        PlayerPrefs.SetString("servName", servName);
        this.myServName = servName;
        this.WriteNewConfig(servName);
    }
}
