// Stand-in for Steamworks.NET (Airmen build without Unity): user, auth tickets, friends, P2P, stats, UGC, cloud files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Steamworks
{
    public static class SteamUser
    {
        const int TicketSize = 28; // owner id (8) + handle (4) + random (16)
        class Ticket { public byte[] bytes; public CSteamID owner; public bool cancelled; }
        static readonly Dictionary<uint, Ticket> issued = new Dictionary<uint, Ticket>();
        static uint lastTicket;

        public static CSteamID GetSteamID() => Local.Id;

        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            pcbTicket = 0;
            if (pTicket == null || cbMaxTicket < TicketSize || pTicket.Length < TicketSize) return default;
            var h = ++lastTicket;
            var t = new Ticket { bytes = new byte[TicketSize], owner = Local.Id };
            BitConverter.GetBytes(t.owner.m_SteamID).CopyTo(t.bytes, 0);
            BitConverter.GetBytes(h).CopyTo(t.bytes, 8);
            RandomNumberGenerator.Fill(t.bytes.AsSpan(12));
            issued[h] = t;
            t.bytes.CopyTo(pTicket, 0);
            pcbTicket = TicketSize;
            Dispatch.Post(new GetAuthSessionTicketResponse_t { m_hAuthTicket = new HAuthTicket(h), m_eResult = EResult.k_EResultOK });
            return new HAuthTicket(h);
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
            if (!issued.TryGetValue(hAuthTicket.m_HAuthTicket, out var t) || t.cancelled) return;
            t.cancelled = true;
            SteamGameServer.TicketCancelled(hAuthTicket.m_HAuthTicket);
        }

        // The ticket's handle if it was issued here to that user and not cancelled, else 0.
        internal static uint Check(byte[] data, int size, CSteamID user)
        {
            if (data == null || size < TicketSize || data.Length < TicketSize) return 0;
            uint h = BitConverter.ToUInt32(data, 8);
            return issued.TryGetValue(h, out var t) && !t.cancelled && t.owner == user && data.AsSpan(0, TicketSize).SequenceEqual(t.bytes) ? h : 0;
        }

        internal static void Reset() => issued.Clear();
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => Local.Name;
        public static EPersonaState GetPersonaState() => Local.initialized ? EPersonaState.k_EPersonaStateOnline : EPersonaState.k_EPersonaStateOffline;
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => steamIDFriend == Local.Id ? Local.Name : "[unknown]";
        public static int GetClanCount() => 0;
        public static CSteamID GetClanByIndex(int iClan) => CSteamID.Nil;
        public static string GetClanName(CSteamID steamIDClan) => "";
        public static string GetClanTag(CSteamID steamIDClan) => "";
        public static bool IsClanOfficialGameGroup(CSteamID steamIDClan) => false;
        // There is no overlay: its invite dialog says on standard output which lobby it invites friends to.
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) =>
            Console.WriteLine("Steam overlay: invite friends to lobby " + steamIDLobby + " (" + SteamMatchmaking.GetLobbyData(steamIDLobby, "gm") + ", " + SteamMatchmaking.GetNumLobbyMembers(steamIDLobby) + " in it)");
        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID) { }
        public static void ActivateGameOverlayToWebPage(string pchURL, EActivateGameOverlayToWebPageMode eMode = EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default) { }
    }

    // Packets reach this process's user and the friends the host says run the game elsewhere (Friends: what is sent to
    // one waits in its outbox; Deliver hands this process a packet from one); a send to anyone else fails its session.
    public static class SteamNetworking
    {
        class Packet { public CSteamID from; public byte[] data; public int channel; }
        static readonly List<Packet> inbox = new List<Packet>();
        static readonly HashSet<CSteamID> sessions = new HashSet<CSteamID>();
        public static readonly Dictionary<CSteamID, List<byte[]>> Friends = new Dictionary<CSteamID, List<byte[]>>();

        internal static void Reset() { inbox.Clear(); sessions.Clear(); Friends.Clear(); }

        public static void Deliver(CSteamID from, byte[] data, int channel = 0) => inbox.Add(new Packet { from = from, data = data, channel = channel });

        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            if (pubData == null || cubData > pubData.Length || steamIDRemote == CSteamID.Nil) return false;
            sessions.Add(steamIDRemote);
            var d = new byte[cubData];
            Array.Copy(pubData, d, cubData);
            if (Friends.TryGetValue(steamIDRemote, out var outbox)) outbox.Add(d);
            else if (steamIDRemote != Local.Id)
                Dispatch.Post(new P2PSessionConnectFail_t { m_steamIDRemote = steamIDRemote, m_eP2PSessionError = 1 }); // not running the app
            else inbox.Add(new Packet { from = Local.Id, data = d, channel = nChannel });
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            var p = inbox.FirstOrDefault(x => x.channel == nChannel);
            pcubMsgSize = p == null ? 0 : (uint)p.data.Length;
            return p != null;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            var p = inbox.FirstOrDefault(x => x.channel == nChannel);
            pcubMsgSize = 0; psteamIDRemote = CSteamID.Nil;
            if (p == null || pubDest == null) return false;
            inbox.Remove(p);
            pcubMsgSize = (uint)Math.Min(p.data.Length, Math.Min(cubDest, pubDest.Length));
            Array.Copy(p.data, pubDest, pcubMsgSize);
            psteamIDRemote = p.from;
            return true;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) { sessions.Add(steamIDRemote); return true; }

        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
        {
            inbox.RemoveAll(p => p.from == steamIDRemote);
            return sessions.Remove(steamIDRemote);
        }
    }

    // Stats and achievements of the local user, kept in <data>/steam/stats-<id>.txt as "stat|ach <tab> name <tab> value" lines.
    public static class SteamUserStats
    {
        static Dictionary<string, double> stats;
        static Dictionary<string, long> achieved; // name -> unlock time (unix seconds)
        static readonly HashSet<string> newAchievements = new HashSet<string>();

        static string FileOf(CSteamID id) => Path.Combine(Local.Folder(""), "stats-" + id.m_SteamID + ".txt");
        internal static void Reset() { stats = null; achieved = null; newAchievements.Clear(); }

        static void Load(string file, Dictionary<string, double> s, Dictionary<string, long> a)
        {
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                var f = line.Split('\t');
                if (f.Length != 3) continue;
                if (f[0] == "stat" && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) s[f[1]] = v;
                else if (f[0] == "ach" && a != null && long.TryParse(f[2], out var t)) a[f[1]] = t;
            }
        }

        public static bool RequestCurrentStats()
        {
            if (!Local.initialized) return false;
            stats = new Dictionary<string, double>(); achieved = new Dictionary<string, long>();
            Load(FileOf(Local.Id), stats, achieved);
            Dispatch.Post(new UserStatsReceived_t { m_nGameID = Local.AppId, m_eResult = EResult.k_EResultOK, m_steamIDUser = Local.Id });
            return true;
        }

        public static bool GetStat(string pchName, out int pData)
        {
            pData = 0;
            if (stats == null || pchName == null) return false;
            pData = stats.TryGetValue(pchName, out var v) ? (int)v : 0;
            return true;
        }

        public static bool SetStat(string pchName, int nData) => Set(pchName, nData);
        public static bool SetStat(string pchName, float fData) => Set(pchName, fData);
        static bool Set(string name, double v) { if (stats == null || name == null) return false; stats[name] = v; return true; }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = false;
            if (achieved == null || pchName == null) return false;
            pbAchieved = achieved.ContainsKey(pchName);
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            if (achieved == null || pchName == null) return false;
            if (!achieved.ContainsKey(pchName)) { achieved[pchName] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); newAchievements.Add(pchName); }
            return true;
        }

        public static bool StoreStats()
        {
            if (stats == null) return false;
            var lines = stats.Select(kv => "stat\t" + kv.Key + "\t" + kv.Value.ToString("R", CultureInfo.InvariantCulture))
                .Concat(achieved.Select(kv => "ach\t" + kv.Key + "\t" + kv.Value));
            File.WriteAllLines(FileOf(Local.Id), lines);
            Dispatch.Post(new UserStatsStored_t { m_nGameID = Local.AppId, m_eResult = EResult.k_EResultOK });
            foreach (var a in newAchievements) Dispatch.Post(new UserAchievementStored_t { m_nGameID = Local.AppId, m_rgchAchievementName = a });
            newAchievements.Clear();
            return true;
        }

        // Global stats: totals over every user's stats file in the data folder; no daily history is kept.
        public static SteamAPICall_t RequestGlobalStats(int nHistoryDays)
        {
            var call = Dispatch.NewCall();
            Dispatch.Post(new GlobalStatsReceived_t { m_nGameID = Local.AppId, m_eResult = EResult.k_EResultOK }, call);
            return call;
        }

        public static bool GetGlobalStat(string pchStatName, out long pData)
        {
            pData = 0;
            bool any = false;
            foreach (var file in Directory.GetFiles(Local.Folder(""), "stats-*.txt"))
            {
                var s = new Dictionary<string, double>();
                Load(file, s, null);
                if (s.TryGetValue(pchStatName, out var v)) { pData += (long)v; any = true; }
            }
            return any;
        }

        public static int GetGlobalStatHistory(string pchStatName, long[] pData, uint cubData) => 0;
    }

    // Workshop items live in <data>/steam/workshop/<id>/ (item.txt, content/, preview); every item there counts as subscribed.
    public static class SteamUGC
    {
        class Update { public PublishedFileId_t id; public readonly Dictionary<string, string> meta = new Dictionary<string, string>(); public string content, preview; }
        static readonly Dictionary<ulong, Update> updates = new Dictionary<ulong, Update>();
        static ulong lastUpdate;

        static string Root => Local.Folder("workshop");
        static string ItemDir(PublishedFileId_t id) => Path.Combine(Root, id.m_PublishedFileId.ToString());
        static IEnumerable<ulong> Items() => Directory.GetDirectories(Root).Select(d => ulong.TryParse(Path.GetFileName(d), out var v) ? v : 0).Where(v => v != 0).OrderBy(v => v);

        static Dictionary<string, string> ReadMeta(PublishedFileId_t id)
        {
            var f = Path.Combine(ItemDir(id), "item.txt");
            var m = new Dictionary<string, string>();
            if (File.Exists(f)) foreach (var l in File.ReadAllLines(f)) { int i = l.IndexOf('='); if (i > 0) m[l.Substring(0, i)] = l.Substring(i + 1); }
            return m;
        }

        static void WriteMeta(PublishedFileId_t id, Dictionary<string, string> m) =>
            File.WriteAllLines(Path.Combine(ItemDir(id), "item.txt"), m.Select(kv => kv.Key + "=" + kv.Value.Replace('\n', ' ')));

        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            var call = Dispatch.NewCall();
            var id = new PublishedFileId_t(Items().DefaultIfEmpty(1000000000UL).Max() + 1);
            Directory.CreateDirectory(ItemDir(id));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            WriteMeta(id, new Dictionary<string, string> { ["app"] = nConsumerAppId.m_AppId.ToString(), ["type"] = eFileType.ToString(),
                ["owner"] = Local.Id.ToString(), ["created"] = now.ToString(), ["updated"] = now.ToString() });
            Dispatch.Post(new CreateItemResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = id }, call);
            return call;
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
        {
            if (!Directory.Exists(ItemDir(nPublishedFileID))) return default;
            updates[++lastUpdate] = new Update { id = nPublishedFileID };
            return new UGCUpdateHandle_t(lastUpdate);
        }

        static bool Change(UGCUpdateHandle_t h, Action<Update> a) { if (!updates.TryGetValue(h.m_UGCUpdateHandle, out var u)) return false; a(u); return true; }
        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) => Change(handle, u => u.meta["title"] = pchTitle ?? "");
        public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) => Change(handle, u => u.meta["description"] = pchDescription ?? "");
        public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility) => Change(handle, u => u.meta["visibility"] = eVisibility.ToString());
        public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags) => Change(updateHandle, u => u.meta["tags"] = string.Join(",", pTags ?? new string[0]));
        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) => Change(handle, u => u.content = pszContentFolder);
        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) => Change(handle, u => u.preview = pszPreviewFile);

        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            var call = Dispatch.NewCall();
            var r = EResult.k_EResultOK;
            if (!updates.Remove(handle.m_UGCUpdateHandle, out var u)) r = EResult.k_EResultInvalidParam;
            else if (u.content != null && !Directory.Exists(u.content)) r = EResult.k_EResultFileNotFound;
            else
            {
                var dir = ItemDir(u.id);
                if (u.content != null)
                {
                    var dest = Path.Combine(dir, "content");
                    if (Directory.Exists(dest)) Directory.Delete(dest, true);
                    Directory.CreateDirectory(dest);
                    foreach (var f in Directory.GetFiles(u.content)) File.Copy(f, Path.Combine(dest, Path.GetFileName(f)));
                }
                if (u.preview != null && File.Exists(u.preview)) File.Copy(u.preview, Path.Combine(dir, "preview" + Path.GetExtension(u.preview)), true);
                var m = ReadMeta(u.id);
                foreach (var kv in u.meta) m[kv.Key] = kv.Value;
                m["changenote"] = pchChangeNote ?? "";
                m["updated"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                WriteMeta(u.id, m);
            }
            Dispatch.Post(new SubmitItemUpdateResult_t { m_eResult = r, m_nPublishedFileId = u?.id ?? default }, call);
            return call;
        }

        public static uint GetNumSubscribedItems(bool bIncludeLockedItems = false) => (uint)Items().Count();

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries, bool bIncludeLockedItems = false)
        {
            uint n = 0;
            foreach (var v in Items()) { if (n >= cMaxEntries || n >= pvecPublishedFileID.Length) break; pvecPublishedFileID[n++] = new PublishedFileId_t(v); }
            return n;
        }

        public static uint GetItemState(PublishedFileId_t nPublishedFileID)
        {
            if (!Directory.Exists(ItemDir(nPublishedFileID))) return (uint)EItemState.k_EItemStateNone;
            var installed = Directory.Exists(Path.Combine(ItemDir(nPublishedFileID), "content"));
            return (uint)EItemState.k_EItemStateSubscribed | (installed ? (uint)EItemState.k_EItemStateInstalled : 0u);
        }

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            var content = Path.Combine(ItemDir(nPublishedFileID), "content");
            punSizeOnDisk = 0; pchFolder = ""; punTimeStamp = 0;
            if (!Directory.Exists(content)) return false;
            pchFolder = content;
            punSizeOnDisk = (ulong)Directory.GetFiles(content).Sum(f => new FileInfo(f).Length);
            uint.TryParse(ReadMeta(nPublishedFileID).GetValueOrDefault("updated"), out punTimeStamp);
            return true;
        }
    }

    // Steam Cloud files: names relative to <data>/steam/remote.
    public static class SteamRemoteStorage
    {
        public static bool FileDelete(string pchFile)
        {
            if (string.IsNullOrEmpty(pchFile) || Path.IsPathRooted(pchFile) || pchFile.Contains("..")) return false;
            var p = Path.Combine(Local.Folder("remote"), pchFile);
            if (!File.Exists(p)) return false;
            File.Delete(p);
            return true;
        }
    }
}
