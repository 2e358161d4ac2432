// Stand-in for Steamworks.NET (Airmen build without Unity): ids, handles, enums and callback structs.
using System;
using System.Net;
using System.Text;

namespace Steamworks
{
    [Serializable]
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static explicit operator CSteamID(ulong v) => new CSteamID(v);
        public static explicit operator ulong(CSteamID v) => v.m_SteamID;
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public bool Equals(CSteamID o) => m_SteamID == o.m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    [Serializable]
    public struct AppId_t
    {
        public static readonly AppId_t Invalid = new AppId_t(0);
        public uint m_AppId;
        public AppId_t(uint v) { m_AppId = v; }
        public static explicit operator AppId_t(uint v) => new AppId_t(v);
    }

    [Serializable]
    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;
        public PublishedFileId_t(ulong v) { m_PublishedFileId = v; }
        public override string ToString() => m_PublishedFileId.ToString();
    }

    public struct SteamAPICall_t
    {
        public static readonly SteamAPICall_t Invalid = default;
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong v) { m_SteamAPICall = v; }
    }

    public struct HAuthTicket { public uint m_HAuthTicket; public HAuthTicket(uint v) { m_HAuthTicket = v; } }
    public struct HServerListRequest { public int m_Handle; public HServerListRequest(int v) { m_Handle = v; } }
    public struct HServerQuery { public int m_HServerQuery; public HServerQuery(int v) { m_HServerQuery = v; } }
    public struct UGCUpdateHandle_t { public ulong m_UGCUpdateHandle; public UGCUpdateHandle_t(ulong v) { m_UGCUpdateHandle = v; } }
    public struct MatchMakingKeyValuePair_t { public string m_szKey; public string m_szValue; }

    public struct SteamIPAddress_t
    {
        public uint m_ipv4Address; // host order: first octet in the high byte
        public SteamIPAddress_t(uint ip) { m_ipv4Address = ip; }
        public IPAddress ToIPAddress() => new IPAddress(new[] { (byte)(m_ipv4Address >> 24), (byte)(m_ipv4Address >> 16), (byte)(m_ipv4Address >> 8), (byte)m_ipv4Address });
        public override string ToString() => ToIPAddress().ToString();
    }

    public struct servernetadr_t
    {
        uint ip; ushort queryPort;
        public servernetadr_t(uint ip, ushort queryPort) { this.ip = ip; this.queryPort = queryPort; }
        public uint GetIP() => ip;
        public ushort GetQueryPort() => queryPort;
    }

    public class gameserveritem_t
    {
        public servernetadr_t m_NetAdr;
        public int m_nPing, m_nPlayers;
        public CSteamID m_steamID;
        internal string map = "", name = "";
        public string GetMap() => map;
        public string GetServerName() => name;
        public void SetServerName(string s) { name = s ?? ""; }
    }

    public delegate void SteamAPIWarningMessageHook_t(int nSeverity, StringBuilder pchDebugText);

    public enum EResult { k_EResultOK = 1, k_EResultInvalidParam = 8, k_EResultFileNotFound = 9 }
    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2, k_ELobbyTypeInvisible = 3 }
    public enum EChatEntryType { k_EChatEntryTypeChatMsg = 1 }
    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4 }
    public enum EP2PSend { k_EP2PSendReliable = 2 }
    public enum EPersonaState { k_EPersonaStateOffline = 0, k_EPersonaStateOnline = 1 }
    public enum EServerMode { eServerModeAuthentication = 2 }
    public enum EBeginAuthSessionResult { k_EBeginAuthSessionResultOK = 0, k_EBeginAuthSessionResultInvalidTicket = 1, k_EBeginAuthSessionResultDuplicateRequest = 2 }
    public enum EMatchMakingServerResponse { eServerResponded = 0, eServerFailedToRespond = 1, eNoServersListedOnMasterServer = 2 }
    public enum EActivateGameOverlayToWebPageMode { k_EActivateGameOverlayToWebPageMode_Default = 0 }
    public enum EItemState { k_EItemStateNone = 0, k_EItemStateSubscribed = 1, k_EItemStateInstalled = 4 }
    public enum EWorkshopFileType { k_EWorkshopFileTypeCommunity = 0 }
    public enum ERemoteStoragePublishedFileVisibility { k_ERemoteStoragePublishedFileVisibilityPublic = 0 }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby, m_ulSteamIDMember; public byte m_bSuccess; }
    public struct LobbyChatMsg_t { public ulong m_ulSteamIDLobby, m_ulSteamIDUser; public byte m_eChatEntryType; public uint m_iChatID; }
    public struct LobbyGameCreated_t { public ulong m_ulSteamIDLobby, m_ulSteamIDGameServer; public uint m_unIP; public ushort m_usPort; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
    public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby, m_steamIDFriend; }
    public struct GameServerChangeRequested_t { public string m_rgchServer, m_rgchPassword; }
    public struct GameOverlayActivated_t { public byte m_bActive; }
    public struct GetAuthSessionTicketResponse_t { public HAuthTicket m_hAuthTicket; public EResult m_eResult; }
    public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }
    public struct P2PSessionConnectFail_t { public CSteamID m_steamIDRemote; public byte m_eP2PSessionError; }
    public struct SteamServersConnected_t { }
    public struct SteamServerConnectFailure_t { public EResult m_eResult; public bool m_bStillRetrying; }
    public struct SteamServersDisconnected_t { public EResult m_eResult; }
    public struct UserStatsReceived_t { public ulong m_nGameID; public EResult m_eResult; public CSteamID m_steamIDUser; }
    public struct UserStatsStored_t { public ulong m_nGameID; public EResult m_eResult; }
    public struct UserAchievementStored_t { public ulong m_nGameID; public string m_rgchAchievementName; }
    public struct GlobalStatsReceived_t { public ulong m_nGameID; public EResult m_eResult; }
    public struct CreateItemResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; }
    public struct SubmitItemUpdateResult_t { public EResult m_eResult; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; public PublishedFileId_t m_nPublishedFileId; }
    public struct ItemInstalled_t { public AppId_t m_unAppID; public PublishedFileId_t m_nPublishedFileId; }
}
