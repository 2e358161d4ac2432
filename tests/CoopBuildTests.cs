using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Mbm = MultiBuildManager;

// Co-op building with a Steam friend: the start's hangar (its garage, its builder (focus) and the co-build manager
// (MultiBuildManager) on the garage) exchanges Steam P2P packets with a friend whose game runs elsewhere. The friend is
// played at the wire: what the hangar sends it waits in its outbox (SteamNetworking.Friends), and what it sends is made
// with the game's own message classes (MultiBuildManager.CreateByteArray), as the friend's MultiBuildManager makes them.
// Parts are placed with focus.PlacePart, as the builder's click does.
public class CoopBuildTests : EngineTest
{
    static readonly CSteamID Friend = new CSteamID(76561190000000777UL);
    const int Hull = 0, Balloon = 1;
    readonly garage g;
    readonly focus fc;
    readonly Mbm mbm;
    readonly GameObject acceptDialog;
    readonly List<byte[]> toFriend = new List<byte[]>();

    public CoopBuildTests()
    {
        SteamNetworking.Friends[Friend] = toFriend;
        StartGame();
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key Tab", "frames 5"); // an empty hangar, the parts menu open
        g = garage.garageObj;
        fc = g.fc;
        mbm = g.GetComponent<Mbm>();
        acceptDialog = GameObject.Find("Canvas").transform.Find("AcceptDialog").gameObject;
    }

    // Parts in the hangar, as "id@x,y,z", sorted.
    string[] Layout() => g.partsThatExist.Where(cp => cp && cp.gameObject.activeSelf).Select(cp => $"{cp.objID}@{Vector3Int.RoundToInt(cp.transform.position)}").OrderBy(s => s).ToArray();

    // A packet from the friend, made as its MultiBuildManager makes it.
    static void FromFriend(object data, Mbm.NetworkMessageType type) => SteamNetworking.Deliver(Friend, Mbm.CreateByteArray(data, type));

    static Mbm.PartPlacementData Placement(int part, Vector3 at, bool fromHost)
    {
        var t = new GameObject("at").transform;
        t.position = at;
        return new Mbm.PartPlacementData(part, t, fromHost);
    }

    static T Read<T>(byte[] packet) => (T)new BinaryFormatter().Deserialize(new MemoryStream(packet, 1, packet.Length - 1));

    // What reached the friend, as message types, leaving out the builder's camera position sent ten times a second.
    Mbm.NetworkMessageType[] Sent()
    {
        toFriend.RemoveAll(p => p[0] == (byte)Mbm.NetworkMessageType.transform);
        return toFriend.Select(p => (Mbm.NetworkMessageType)p[0]).ToArray();
    }

    // The friend asked to join (ChatManager.JoinFriendsLobby sends it 8 zero bytes), the host accepted.
    void FriendJoins()
    {
        SteamNetworking.Deliver(Friend, new byte[8]);
        EngineHost.RunFrame();
        mbm.AcceptConnection();
        EngineHost.RunFrames(10);
    }

    [Fact]
    public void FriendAcceptedIntoTheHangarReceivesTheShipPartByPart()
    {
        fc.PlacePart(Hull, new Vector3(24, 0, 24), Quaternion.identity, true);
        fc.PlacePart(Balloon, new Vector3(24, 1, 24), Quaternion.identity, true);
        SteamNetworking.Deliver(Friend, new byte[8]);
        EngineHost.RunFrame();
        Assert.True(acceptDialog.activeSelf);
        Assert.Equal(SteamFriends.GetFriendPersonaName(Friend) + " wants to join you", acceptDialog.GetComponentInChildren<Text>().text);

        mbm.AcceptConnection();
        EngineHost.RunFrames(10);
        Assert.True(mbm.connected && mbm.isHosting);
        Assert.Equal(new[] { Mbm.NetworkMessageType.connectionAccept, Mbm.NetworkMessageType.sync, Mbm.NetworkMessageType.placePart,
            Mbm.NetworkMessageType.placePart, Mbm.NetworkMessageType.sync }, Sent());
        Assert.Empty(Read<Mbm.AcceptConnectionData>(toFriend[0]).users); // no one else was building here
        Assert.True(Read<Mbm.SyncData>(toFriend[1]).beginning);
        Assert.False(Read<Mbm.SyncData>(toFriend[4]).beginning);
        var parts = toFriend.Skip(2).Take(2).Select(Read<Mbm.PartPlacementData>).Select(p => $"{p.partIndex}@{p.x},{p.y},{p.z} {p.fromHost}").OrderBy(s => s);
        Assert.Equal(new[] { "0@24,0,24 True", "1@24,1,24 True" }, parts);
        Assert.False(fc.blockPlacement);
        Assert.Contains(SteamFriends.GetFriendPersonaName(Friend) + " connected, beginning host.", ChatLines());
        var friendsAvatar = Assert.Single(UnityEngine.Object.FindObjectsOfType<BuildPlayer>(), b => b.owner == Friend);

        // The friend's camera, sent ten times a second, moves its avatar here.
        FromFriend(new Mbm.TransformData { x = 20, y = 6, z = 24, rz = 1 }, Mbm.NetworkMessageType.transform);
        EngineHost.RunFrames(120);
        Assert.True(Vector3.Distance(new Vector3(20, 6, 24), friendsAvatar.transform.position) < 0.1f);
        NoErrors();
    }

    [Fact]
    public void EditsTravelBothWaysWhileBuildingTogether()
    {
        FriendJoins();
        toFriend.Clear();

        // The friend places a balloon and a hull block: they appear here; it removes the hull block again.
        FromFriend(Placement(Balloon, new Vector3(24, 1, 24), false), Mbm.NetworkMessageType.placePart);
        FromFriend(Placement(Hull, new Vector3(24, 0, 24), false), Mbm.NetworkMessageType.placePart);
        EngineHost.RunFrame();
        Assert.Equal(new[] { "0@(24, 0, 24)", "1@(24, 1, 24)" }, Layout());
        FromFriend(Placement(-(Hull + 1), new Vector3(24, 0, 24), false), Mbm.NetworkMessageType.placePart);
        EngineHost.RunFrame();
        Assert.Equal(new[] { "1@(24, 1, 24)" }, Layout());

        // The host shifts the whole ship up (the shift key's handler) and deletes the balloon: the friend hears both.
        Assert.True(g.Shift(Vector3Int.up, null, true, mbm.connected));
        Assert.Equal(new[] { "1@(24, 2, 24)" }, Layout());
        fc.deleteFun(g.partsThatExist.Single(cp => cp.gameObject.activeSelf).gameObject);
        Assert.Equal(new[] { Mbm.NetworkMessageType.shift, Mbm.NetworkMessageType.placePart }, Sent());
        var shift = Mbm.ShiftData.GetFromBytes(toFriend[0]);
        Assert.Equal((3, -1), (shift.direction, shift.partIndex));
        var removal = Read<Mbm.PartPlacementData>(toFriend[1]);
        Assert.Equal((-(Balloon + 1), 24, 2, 24), (removal.partIndex, removal.x, removal.y, removal.z));

        // The friend shifts the ship left: the host's parts follow; the host's Dismantle clears its hangar and the friend's.
        fc.PlacePart(Hull, new Vector3(24, 0, 24), Quaternion.identity, true);
        FromFriend(new Mbm.ShiftData(-1, null, 0), Mbm.NetworkMessageType.shift);
        EngineHost.RunFrame();
        Assert.Equal(new[] { "0@(23, 0, 24)" }, Layout());
        toFriend.Clear();
        g.ButtonDismante();
        Assert.Equal(new[] { Mbm.NetworkMessageType.dismantle }, Sent());
        EngineHost.RunFrame();
        Assert.Empty(Layout());
        NoErrors();
    }

    // Steam's "Join game" on a friend (ChatManager.OnFriendsListJoin) reads the friend's lobby data "gm". This process can
    // hold only lobbies it made: the chat's own game lobby stands for the friend's, with "gm" as the friend's chat sets it.
    static void JoinFriend(string gm)
    {
        var cm = ChatManager.chatManager;
        SteamMatchmaking.SetLobbyData(cm.gameLobbyID, "gm", gm);
        EngineHost.RunFrame();
        cm.OnFriendsListJoin(new GameLobbyJoinRequested_t { m_steamIDLobby = cm.gameLobbyID, m_steamIDFriend = Friend });
        EngineHost.RunFrames(2);
    }

    [Fact]
    public void JoiningAFriendsHangarSwapsThisShipForTheirsUntilTheyLeave()
    {
        fc.PlacePart(Hull, new Vector3(10, 0, 10), Quaternion.identity, true); // this builder's own ship
        JoinFriend("build");
        var name = SteamFriends.GetFriendPersonaName(Friend);
        Assert.Contains("Connecting to: " + name, ChatLines());
        Assert.Equal(new byte[8], Assert.Single(toFriend)); // a connection request

        // The friend's hangar accepts as its AcceptConnection does: accept, then its ship in a sync.
        FromFriend(new Mbm.AcceptConnectionData { users = new ulong[0] }, Mbm.NetworkMessageType.connectionAccept);
        FromFriend(new Mbm.SyncData { beginning = true }, Mbm.NetworkMessageType.sync);
        FromFriend(Placement(Hull, new Vector3(24, 0, 24), true), Mbm.NetworkMessageType.placePart);
        FromFriend(Placement(Balloon, new Vector3(24, 1, 24), true), Mbm.NetworkMessageType.placePart);
        FromFriend(new Mbm.SyncData { beginning = false }, Mbm.NetworkMessageType.sync);
        EngineHost.RunFrame();
        Assert.True(mbm.connected);
        Assert.False(mbm.isHosting);
        Assert.Equal(new[] { "0@(24, 0, 24)", "1@(24, 1, 24)" }, Layout());
        Assert.False(fc.blockPlacement);
        Assert.Contains("Connection accepted from " + name, ChatLines());
        Assert.Contains("Sync Complete", ChatLines());

        // A guest neither dismantles nor loads the shared ship.
        toFriend.Clear();
        g.ButtonDismante();
        g.OpenSaveBrowser();
        EngineHost.RunFrame();
        Assert.Equal(2, Layout().Length);
        Assert.Empty(Sent());
        Assert.Contains("Only the host can load a ship", ChatLines());

        // The host leaves: building alone again, its avatar gone.
        FromFriend(new Mbm.DisconnectData(true), Mbm.NetworkMessageType.disconnect);
        EngineHost.RunFrames(2);
        Assert.False(mbm.connected);
        Assert.True(mbm.isHosting);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<BuildPlayer>());
        NoErrors();
    }

    [Fact]
    public void JoiningAFriendInBattleTakesThisShipToTheLobby()
    {
        fc.PlacePart(Hull, new Vector3(24, 0, 24), Quaternion.identity, true);
        fc.PlacePart(Balloon, new Vector3(24, 1, 24), Quaternion.identity, true);

        SteamMatchmaking.SetLobbyGameServer(ChatManager.chatManager.gameLobbyID, 0, 0, CSteamID.Nil); // the friend's match not up yet
        JoinFriend("battle");
        Assert.Contains("Player is not in a joinable lobby.", ChatLines());
        Assert.Equal(2, Layout().Length);

        SteamMatchmaking.SetLobbyGameServer(ChatManager.chatManager.gameLobbyID, 0x0A000002, 7777, CSteamID.Nil);
        JoinFriend("battle");
        Assert.Equal("multiplayerLobby", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal(2, localPlayer.localBottle.shipFile.objID.Length);
        Assert.Equal(2, ((SaveData3)AirshipGenerator.GetSaveFromFile("autosave")).objID.Length);
        EngineHost.RunFrames(5);
        Assert.Contains("Joining game...", ChatLines()); // the friend's match, from the lobby
        NoErrors();
    }
}
