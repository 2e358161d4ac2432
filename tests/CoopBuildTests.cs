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

// Co-op building with a Steam friend: the hangar's garage, its builder (focus) and the co-build manager (MultiBuildManager,
// on the garage as the hangar has it) exchange Steam P2P packets with a friend whose game runs elsewhere. The friend is
// played at the wire: what the hangar sends it waits in its outbox (SteamNetworking.Friends), and what it sends is made
// with the game's own message classes (MultiBuildManager.CreateByteArray), as the friend's MultiBuildManager makes them.
// focus/garage per-frame input is another job: their handlers are called as the keys and buttons call them.
public class CoopBuildTests : TestWorld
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
        NewSteamSession();
        SteamNetworking.Friends[Friend] = toFriend;
        new GameObject("EventSystem", typeof(EventSystem));
        new GameObject("SteamManager").AddComponent<SteamManager>();
        InputRelay();
        Chat();

        var bpf = new GameObject("BuildPrefabs");
        bpf.SetActive(false);
        bpf.AddComponent<buildPrefabs>().prefabs = new[] { Part(Hull, "Hull Block"), Part(Balloon, "Balloon") };
        bpf.SetActive(true);
        var garageGo = new GameObject("Garage");
        garageGo.SetActive(false);
        g = garageGo.AddComponent<garage>();
        mbm = garageGo.AddComponent<Mbm>();
        var camGo = new GameObject("Main Camera");
        camGo.SetActive(false);
        fc = camGo.AddComponent<focus>();
        fc.bpfPrefab = bpf; fc.HUD = UI("HUD", null); fc.mbm = mbm;
        fc.placementSound = EngineHost.NewPrefab("PlacementSound");
        var crosshair = new GameObject("Crosshair").AddComponent<CrosshairManager>(); // only its hit marker ticks (Awake)
        crosshair.hitMarkerDatum = new[] { new CrosshairManager.HitMarkerData() };
        crosshair.enabled = false;
        var hangarHud = new GameObject("HangarHUD");
        hangarHud.SetActive(false);
        Set(hangarHud.AddComponent<UI_HangarManager>(), "partStatsPopup", UI("PartStats", hangarHud.transform)); // the part tooltip
        hangarHud.SetActive(true);
        var menus = new GameObject("Menus");
        menus.SetActive(false);
        fc.menus = menus.AddComponent<menu>();
        Set(fc.menus, "_menuMode", menu.MenuMode.partsMenu); // the parts menu is open
        fc.ghostCube = new GameObject("Ghost").AddComponent<ghostcube>();
        fc.ghostCubeM = new GameObject("GhostMirror");
        Set(fc, "garageFunctions", g);
        foreach (var size in new[] { "light", "medium", "heavy" })
            foreach (var k in new[] { "Lift", "Mass", "Fp", "NextFp" })
                Set(g, size + "Meter" + k, UI(size + k, garageGo.transform).GetComponent<RectTransform>());
        foreach (var t in new[] { "partCountHUDText", "partCountText", "firepowerText" }) Set(g, t, Label(t, garageGo.transform));
        foreach (var t in new[] { "armorDisp", "massDisp", "costDisp", "partNameDisp", "partCountDisp" }) Set(g, t, UI(t, garageGo.transform, typeof(Text)));
        foreach (var t in new[] { "XCOM", "YCOM", "ZCOM" }) Set(g, t, UI(t, garageGo.transform));
        Set(g, "warnings", new GameObject[0]);
        Set(g, "vlg", UI("Warnings", garageGo.transform).GetComponent<RectTransform>());
        Set(g, "CoLMarker", UI("CoL", garageGo.transform).transform);
        Set(g, "nameSaver", UI("ShipName", garageGo.transform, typeof(InputField)));
        var button = EngineHost.NewPrefab("PartButton", typeof(RectTransform), typeof(Button), typeof(TMPro.TextMeshProUGUI), typeof(UICustomButton));
        button.GetComponent<UICustomButton>().text1 = button.GetComponent<TMPro.TextMeshProUGUI>();
        button.GetComponent<UICustomButton>().button = button.GetComponent<Button>();
        g.cd = UI("Depot", null, typeof(cubeDepot)).GetComponent<cubeDepot>();
        Set(g.cd, "buttonPrefab", button); Set(g.cd, "buttonParent", UI("Parts", g.cd.transform).transform);
        g.fc = fc; Set(g, "groupCt", 4);

        // The co-build panel: the join dialog, the list of builders, the leave button; a builder's avatar with its name tag.
        acceptDialog = UI("AcceptDialog", null);
        acceptDialog.SetActive(false);
        var avatar = EngineHost.NewPrefab("BuildPlayer", typeof(BuildPlayer));
        var bp = avatar.GetComponent<BuildPlayer>();
        bp.bod = Child(avatar, "Body").transform; bp.eye = Child(avatar, "Eye").transform;
        bp.textMesh = Child(avatar, "Name", typeof(TMPro.TextMeshPro)).GetComponent<TMPro.TextMeshPro>();
        foreach (var (f, v) in new (string, object)[] { ("foc", fc), ("buildPlayerPrefab", avatar), ("disconnectButton", UI("Leave", null)),
            ("acceptDialog", acceptDialog), ("acceptDialogText", Label("AcceptText", acceptDialog.transform)), ("lobbyListText", Label("Builders", null)) })
            Set(mbm, f, v);
        fc.enabled = g.enabled = false;
        garageGo.SetActive(true);
        camGo.SetActive(true);
        EngineHost.RunFrames(5); // Steam lobby and chat up
    }

    static GameObject Part(int id, string name)
    {
        var go = EngineHost.NewPrefab(name, typeof(BoxCollider), typeof(hitpoints), typeof(cubeProps));
        var cp = go.GetComponent<cubeProps>();
        cp.cubeName = name; cp.objID = id; cp.mass = 50; cp.maxHp = 100; cp.groupNum = -1;
        cp.partType = new[] { BuildPart.partTypes.structure };
        cp.connections = new[] { Vector3Int.up, Vector3Int.down }.Select(d => new cubeProps.PartConnection(Vector3Int.zero, d, 1)).ToArray();
        cp.brothers = new List<Vector3>();
        cp.partCost = new cubeProps.PartCost(CargoParcel.CargoItem.wood, 10);
        cp.battlePF = EngineHost.NewPrefab(name + " (battle)", typeof(shipPart));
        return go;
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
        EngineHost.RegisterScene("build", () => { });
        EngineHost.RegisterScene("multiplayerLobby", () => new GameObject("EventSystem", typeof(EventSystem))); // the lobby's menus come later
        var bottle = EngineHost.NewPrefab("Bottle", typeof(localPlayer));
        // What saving with a thumbnail reads: the builder's wand, the screenshot camera, the ship browsers (on the Archive tab).
        fc.wand = new GameObject("Wand").AddComponent<currentCube>();
        Set(g, "cameraTransform", new GameObject("ShotRig").transform);
        Set(g, "screenShotCamera", new GameObject("ShotCamera").AddComponent<Camera>());
        var browsers = new GameObject("Browsers");
        browsers.SetActive(false);
        g.saveTileSelector = browsers.AddComponent<TileSelector>();
        g.saveTileSelector.sortTab = "Archive";
        QuestManager.qm = browsers.AddComponent<QuestManager>();
        QuestManager.qm.shipSwapMenu = browsers;
        g.battleMTB = new GameObject("ToBattle").AddComponent<migrateToBattle>();
        Set(g.battleMTB, "bottle", bottle);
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
        NoErrors();
    }
}
