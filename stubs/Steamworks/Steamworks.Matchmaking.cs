// Stand-in for Steamworks.NET (Airmen build without Unity): lobbies, the game server and the server browser.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        class ChatEntry { public CSteamID user; public byte[] data; }
        class Lobby
        {
            public CSteamID id, owner, server;
            public ELobbyType type;
            public int max;
            public bool joinable = true, hasServer;
            public uint ip; public ushort port;
            public readonly List<CSteamID> members = new List<CSteamID>();
            public readonly Dictionary<string, string> data = new Dictionary<string, string>();
            public readonly List<ChatEntry> chat = new List<ChatEntry>();
        }

        static readonly Dictionary<CSteamID, Lobby> lobbies = new Dictionary<CSteamID, Lobby>();
        static List<CSteamID> lastList = new List<CSteamID>();
        static ulong lastLobby;

        internal static void Reset() { lobbies.Clear(); lastList.Clear(); }

        static Lobby Get(CSteamID id) => lobbies.TryGetValue(id, out var l) ? l : null;
        static Lobby Mine(CSteamID id) { var l = Get(id); return l != null && l.members.Contains(Local.Id) ? l : null; }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            var call = Dispatch.NewCall();
            var l = new Lobby { id = new CSteamID(0x0186000000000000UL + ++lastLobby), owner = Local.Id, type = eLobbyType, max = cMaxMembers };
            l.members.Add(Local.Id);
            lobbies[l.id] = l;
            Dispatch.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = l.id.m_SteamID }, call);
            Dispatch.Post(new LobbyEnter_t { m_ulSteamIDLobby = l.id.m_SteamID, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            var call = Dispatch.NewCall();
            var l = Get(steamIDLobby);
            var r = l == null ? EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist
                : l.members.Count >= l.max && !l.members.Contains(Local.Id) ? EChatRoomEnterResponse.k_EChatRoomEnterResponseFull
                : EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (r == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess && !l.members.Contains(Local.Id)) l.members.Add(Local.Id);
            Dispatch.Post(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)r }, call);
            return call;
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            var l = Get(steamIDLobby);
            if (l == null || !l.members.Remove(Local.Id)) return;
            if (l.members.Count == 0) lobbies.Remove(l.id);
            else if (l.owner == Local.Id) l.owner = l.members[0];
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            var l = Mine(steamIDLobby);
            if (l == null || l.owner != Local.Id) return false;
            l.joinable = bLobbyJoinable;
            return true;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Get(steamIDLobby)?.members.Count ?? 0;

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            var l = Get(steamIDLobby);
            return l != null && pchKey != null && l.data.TryGetValue(pchKey, out var v) ? v : "";
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            var l = Mine(steamIDLobby);
            if (l == null || l.owner != Local.Id || pchKey == null) return false;
            l.data[pchKey] = pchValue ?? "";
            Dispatch.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = l.id.m_SteamID, m_ulSteamIDMember = l.id.m_SteamID, m_bSuccess = 1 });
            return true;
        }

        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            bool known = Get(steamIDLobby) != null;
            Dispatch.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = (byte)(known ? 1 : 0) });
            return known;
        }

        // Search finds public and invisible lobbies of this process that are joinable and not full.
        public static SteamAPICall_t RequestLobbyList()
        {
            var call = Dispatch.NewCall();
            var found = lobbies.Values.Where(l => (l.type == ELobbyType.k_ELobbyTypePublic || l.type == ELobbyType.k_ELobbyTypeInvisible)
                && l.joinable && l.members.Count < l.max).Select(l => l.id).ToList();
            Dispatch.Queue(() => lastList = found);
            Dispatch.Post(new LobbyMatchList_t { m_nLobbiesMatching = (uint)found.Count }, call);
            return call;
        }

        public static CSteamID GetLobbyByIndex(int iLobby) => iLobby >= 0 && iLobby < lastList.Count ? lastList[iLobby] : CSteamID.Nil;

        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            var l = Mine(steamIDLobby);
            if (l == null || pvMsgBody == null || cubMsgBody < 0 || cubMsgBody > pvMsgBody.Length) return false;
            var data = new byte[cubMsgBody];
            Array.Copy(pvMsgBody, data, cubMsgBody);
            l.chat.Add(new ChatEntry { user = Local.Id, data = data });
            Dispatch.Post(new LobbyChatMsg_t { m_ulSteamIDLobby = l.id.m_SteamID, m_ulSteamIDUser = Local.Id.m_SteamID,
                m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg, m_iChatID = (uint)(l.chat.Count - 1) });
            return true;
        }

        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            pSteamIDUser = CSteamID.Nil; peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
            var l = Get(steamIDLobby);
            if (l == null || iChatID < 0 || iChatID >= l.chat.Count || pvData == null) return 0;
            var e = l.chat[iChatID];
            pSteamIDUser = e.user;
            int n = Math.Min(e.data.Length, Math.Min(cubData, pvData.Length));
            Array.Copy(e.data, pvData, n);
            return n;
        }

        public static void SetLobbyGameServer(CSteamID steamIDLobby, uint unGameServerIP, ushort unGameServerPort, CSteamID steamIDGameServer)
        {
            var l = Mine(steamIDLobby);
            if (l == null || l.owner != Local.Id) return;
            l.hasServer = true; l.ip = unGameServerIP; l.port = unGameServerPort; l.server = steamIDGameServer;
            Dispatch.Post(new LobbyGameCreated_t { m_ulSteamIDLobby = l.id.m_SteamID, m_ulSteamIDGameServer = steamIDGameServer.m_SteamID, m_unIP = unGameServerIP, m_usPort = unGameServerPort });
        }

        public static bool GetLobbyGameServer(CSteamID steamIDLobby, out uint punGameServerIP, out ushort punGameServerPort, out CSteamID psteamIDGameServer)
        {
            var l = Get(steamIDLobby);
            bool set = l != null && l.hasServer;
            punGameServerIP = set ? l.ip : 0; punGameServerPort = set ? l.port : (ushort)0; psteamIDGameServer = set ? l.server : CSteamID.Nil;
            return set;
        }
    }

    // The game server of this process; it is listed once logged on with heartbeats enabled.
    internal class ServerState
    {
        public uint ip, app; public ushort gamePort, queryPort;
        public bool loggedOn, heartbeats, dedicated, announced;
        public CSteamID id;
        public string name = "", map = "", description = "", product = "", modDir = "";
        public int maxPlayers;
        public readonly Dictionary<string, string> rules = new Dictionary<string, string>();
        public readonly Dictionary<CSteamID, uint> sessions = new Dictionary<CSteamID, uint>(); // player -> auth ticket
        public bool Listed => loggedOn && heartbeats;

        public gameserveritem_t Item() => new gameserveritem_t { m_NetAdr = new servernetadr_t(ip, queryPort), m_nPing = 0,
            m_nPlayers = sessions.Count, m_steamID = id, map = map, name = name };
    }

    public static class GameServer
    {
        internal static readonly List<ServerState> servers = new List<ServerState>(); // process-wide list (this process's server)
        internal static ServerState current;
        static ulong lastServerId;

        public static bool Init(uint unIP, ushort usSteamPort, ushort usGamePort, ushort usQueryPort, EServerMode eServerMode, string pchVersionString)
        {
            if (current != null) return false;
            current = new ServerState { ip = unIP != 0 ? unIP : 0x7F000001u, gamePort = usGamePort, queryPort = usQueryPort, app = Local.AppId };
            servers.Add(current);
            return true;
        }

        // Steam's console line for a game server going up, once it is logged on and listed: its name as the server list shows it.
        public static void RunCallbacks()
        {
            if (current == null || !current.Listed || current.announced) return;
            current.announced = true;
            Console.WriteLine("Steam game server listed: \"" + current.name + "\"" + (current.dedicated ? " (dedicated)" : ""));
        }

        public static void Shutdown()
        {
            if (current == null) return;
            servers.Remove(current);
            current = null;
        }

        internal static ulong NextId() => 0x0140000000000000UL + ++lastServerId;
    }

    public static class SteamGameServer
    {
        static ServerState S => GameServer.current;

        public static void LogOnAnonymous()
        {
            if (S == null || S.loggedOn) return;
            S.loggedOn = true;
            S.id = new CSteamID(GameServer.NextId());
        }

        public static void LogOff()
        {
            if (S == null || !S.loggedOn) return;
            S.loggedOn = false;
        }

        public static CSteamID GetSteamID() => S != null && S.loggedOn ? S.id : CSteamID.Nil;
        public static SteamIPAddress_t GetPublicIP() => new SteamIPAddress_t(S?.ip ?? 0);
        public static void EnableHeartbeats(bool bActive) { if (S != null) S.heartbeats = bActive; }
        public static void SetDedicatedServer(bool bDedicated) { if (S != null) S.dedicated = bDedicated; }
        public static void SetGameDescription(string pszGameDescription) { if (S != null) S.description = pszGameDescription ?? ""; }
        public static void SetMapName(string pszMapName) { if (S != null) S.map = pszMapName ?? ""; }
        public static void SetMaxPlayerCount(int cPlayersMax) { if (S != null) S.maxPlayers = cPlayersMax; }
        public static void SetModDir(string pszModDir) { if (S != null) S.modDir = pszModDir ?? ""; }
        public static void SetProduct(string pszProduct) { if (S != null) S.product = pszProduct ?? ""; }
        public static void SetServerName(string pszServerName) { if (S != null) S.name = pszServerName ?? ""; }

        public static void SetKeyValue(string pKey, string pValue)
        {
            if (S == null || pKey == null) return;
            if (string.IsNullOrEmpty(pValue)) S.rules.Remove(pKey); else S.rules[pKey] = pValue;
        }

        public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID)
        {
            if (S == null) return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
            if (S.sessions.ContainsKey(steamID)) return EBeginAuthSessionResult.k_EBeginAuthSessionResultDuplicateRequest;
            uint handle = SteamUser.Check(pAuthTicket, cbAuthTicket, steamID);
            if (handle == 0) return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
            S.sessions[steamID] = handle;
            return EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
        }

        public static void EndAuthSession(CSteamID steamID) { S?.sessions.Remove(steamID); }

        internal static void TicketCancelled(uint handle)
        {
            if (S == null) return;
            foreach (var p in S.sessions.Where(kv => kv.Value == handle).Select(kv => kv.Key).ToList())
                S.sessions.Remove(p);
        }
    }

    public class ISteamMatchmakingServerListResponse
    {
        public delegate void ServerResponded(HServerListRequest hRequest, int iServer);
        public delegate void ServerFailedToRespond(HServerListRequest hRequest, int iServer);
        public delegate void RefreshComplete(HServerListRequest hRequest, EMatchMakingServerResponse response);
        internal readonly ServerResponded responded; internal readonly ServerFailedToRespond failed; internal readonly RefreshComplete complete;
        public ISteamMatchmakingServerListResponse(ServerResponded onServerResponded, ServerFailedToRespond onServerFailedToRespond, RefreshComplete onRefreshComplete)
        { responded = onServerResponded; failed = onServerFailedToRespond; complete = onRefreshComplete; }
    }

    public class ISteamMatchmakingPingResponse
    {
        public delegate void ServerResponded(gameserveritem_t server);
        public delegate void ServerFailedToRespond();
        internal readonly ServerResponded responded; internal readonly ServerFailedToRespond failed;
        public ISteamMatchmakingPingResponse(ServerResponded onServerResponded, ServerFailedToRespond onServerFailedToRespond)
        { responded = onServerResponded; failed = onServerFailedToRespond; }
    }

    public class ISteamMatchmakingRulesResponse
    {
        public delegate void RulesResponded(string pchRule, string pchValue);
        public delegate void RulesFailedToRespond();
        public delegate void RulesRefreshComplete();
        internal readonly RulesResponded responded; internal readonly RulesFailedToRespond failed; internal readonly RulesRefreshComplete complete;
        public ISteamMatchmakingRulesResponse(RulesResponded onRulesResponded, RulesFailedToRespond onRulesFailedToRespond, RulesRefreshComplete onRulesRefreshComplete)
        { responded = onRulesResponded; failed = onRulesFailedToRespond; complete = onRulesRefreshComplete; }
    }

    public static class SteamMatchmakingServers
    {
        static readonly Dictionary<int, List<gameserveritem_t>> lists = new Dictionary<int, List<gameserveritem_t>>();
        static readonly HashSet<int> liveQueries = new HashSet<int>(), liveLists = new HashSet<int>();
        static int lastHandle;

        static ServerState Find(uint ip, ushort port) =>
            GameServer.servers.FirstOrDefault(s => s.Listed && s.ip == ip && (s.queryPort == port || s.gamePort == port));

        public static HServerListRequest RequestInternetServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse)
        {
            var h = new HServerListRequest(++lastHandle);
            var found = GameServer.servers.Where(s => s.Listed && s.app == iApp.m_AppId).Select(s => s.Item()).ToList();
            lists[h.m_Handle] = found; liveLists.Add(h.m_Handle);
            Dispatch.Queue(() =>
            {
                for (int i = 0; i < found.Count && liveLists.Contains(h.m_Handle); i++) pRequestServersResponse.responded?.Invoke(h, i);
                if (liveLists.Remove(h.m_Handle))
                    pRequestServersResponse.complete?.Invoke(h, found.Count > 0 ? EMatchMakingServerResponse.eServerResponded : EMatchMakingServerResponse.eNoServersListedOnMasterServer);
            });
            return h;
        }

        public static gameserveritem_t GetServerDetails(HServerListRequest hRequest, int iServer) =>
            lists.TryGetValue(hRequest.m_Handle, out var l) && iServer >= 0 && iServer < l.Count ? l[iServer] : null;

        public static void CancelQuery(HServerListRequest hRequest) { liveLists.Remove(hRequest.m_Handle); }
        public static void ReleaseRequest(HServerListRequest hServerListRequest) { liveLists.Remove(hServerListRequest.m_Handle); lists.Remove(hServerListRequest.m_Handle); }

        public static HServerQuery PingServer(uint unIP, ushort usPort, ISteamMatchmakingPingResponse pRequestServersResponse)
        {
            var q = ++lastHandle; liveQueries.Add(q);
            Dispatch.Queue(() =>
            {
                if (!liveQueries.Remove(q)) return;
                var s = Find(unIP, usPort);
                if (s != null) pRequestServersResponse.responded?.Invoke(s.Item()); else pRequestServersResponse.failed?.Invoke();
            });
            return new HServerQuery(q);
        }

        public static HServerQuery ServerRules(uint unIP, ushort usPort, ISteamMatchmakingRulesResponse pRequestServersResponse)
        {
            var q = ++lastHandle; liveQueries.Add(q);
            Dispatch.Queue(() =>
            {
                if (!liveQueries.Contains(q)) return;
                var s = Find(unIP, usPort);
                if (s == null) { liveQueries.Remove(q); pRequestServersResponse.failed?.Invoke(); return; }
                foreach (var kv in s.rules.ToList()) { if (!liveQueries.Contains(q)) return; pRequestServersResponse.responded?.Invoke(kv.Key, kv.Value); }
                if (liveQueries.Remove(q)) pRequestServersResponse.complete?.Invoke();
            });
            return new HServerQuery(q);
        }

        public static void CancelServerQuery(HServerQuery hServerQuery) { liveQueries.Remove(hServerQuery.m_HServerQuery); }
    }
}
