using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// The scene wiring several test classes share, each piece as the game's scenes and prefabs have it.
public abstract class TestWorld : EngineTest
{
    // SteamManager allows one SteamAPI init a process; each test (and each restart) is a session of its own.
    protected static void NewSteamSession() => typeof(SteamManager).GetField("s_EverInialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

    protected static GameObject UI(string name, Transform parent, params Type[] types)
    {
        var go = new GameObject(name, types.Prepend(typeof(RectTransform)).ToArray());
        if (parent) go.transform.SetParent(parent, false);
        return go;
    }

    protected static Text Label(string name, Transform parent) => UI(name, parent, typeof(Text)).GetComponent<Text>();

    // A child of a prefab asset.
    protected static GameObject Child(GameObject parent, string name, params Type[] types)
    {
        var go = EngineHost.NewPrefab(name, types);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // The input relay (UniversalInput) the menus and the chat read, an action for each UniversalControl.
    protected static InputActionAsset InputRelay()
    {
        var actions = new InputActionAsset();
        var map = actions.AddActionMap("Player");
        foreach (var n in Enum.GetNames(typeof(UniversalControl))) map.AddAction(n);
        var input = new GameObject("Input");
        input.SetActive(false);
        input.AddComponent<PlayerInput>().actions = actions;
        Set(input.AddComponent<UniversalInput>(), "pi", input.GetComponent<PlayerInput>());
        input.SetActive(true);
        return actions;
    }

    // The chat panel (ChatManager): message lines in a container, the input field that sends what is typed, the channel label.
    protected static ChatManager Chat(int lines = 8)
    {
        var root = new GameObject("Chat", typeof(RectTransform));
        root.SetActive(false);
        var cm = root.AddComponent<ChatManager>();
        cm.chatContainer = UI("Messages", root.transform);
        cm.chatMessages = Enumerable.Range(0, lines).Select(i => UI("Line" + i, cm.chatContainer.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>()).ToArray();
        cm.chatRects = cm.chatMessages.Select(t => t.GetComponent<RectTransform>()).ToArray();
        cm.lg = cm.chatContainer.AddComponent<VerticalLayoutGroup>();
        cm.ipf = UI("ChatInput", root.transform, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        cm.ipf.onEndEdit.AddListener(cm.SendChatMessage);
        Set(cm, "chatTypeText", UI("Channel", root.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
        root.SetActive(true);
        return cm;
    }

    // The local player only as far as ships, weapons and the map read it (camera, team); its own setup is another job.
    protected static playercontrol LocalPlayer()
    {
        var player = new GameObject("localPC");
        player.SetActive(false);
        var pc = playercontrol.localPC = player.AddComponent<playercontrol>();
        pc.hpModule = player.AddComponent<playerHP>();
        pc.cam = new GameObject("cam");
        pc.cam.transform.SetParent(player.transform);
        pc.camCon = pc.cam.AddComponent<cameraControl>();
        pc.camCon.cam = pc.cam.AddComponent<Camera>();
        return pc;
    }

    // The world scene's managers (GMData, its water, CellManager over open sea) on a started host, and the local player
    // on a team with its commands (and their auxiliary ones) spawned.
    protected static playercontrol HostWorld(int team)
    {
        var gm = new GameObject("GameManager").AddComponent<GMData>();
        gm.ceilingStart = 500;
        gm.waterBase = new GameObject("water").AddComponent<UnityStandardAssets.Water.WaterBase>();
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        var cells = EngineHost.NewPrefab("CellManager", typeof(CellManager)).GetComponent<CellManager>();
        cells.mapSize = 0; // open sea: every cell is a temporary one
        cells.cellSize = 1000;
        Object.Instantiate(cells);
        var pc = LocalPlayer();
        pc.hpModule.SetTeam(team, 0);
        pc.cmds = new GameObject("player commands").AddComponent<commands>();
        pc.cmds.auxiliaryCommands = new GameObject("auxiliary commands").AddComponent<commands>();
        pc.cmds.auxiliaryCommands.auxiliary = true;
        NetworkServer.Spawn(pc.cmds.gameObject);
        NetworkServer.Spawn(pc.cmds.auxiliaryCommands.gameObject);
        EngineHost.RunFrame(); // the world is up (commands.cmds set) before ships spawn
        return pc;
    }

    // The ship prefab (NetworkManager.spawnPrefabs[0]) as AirshipGenerator.createNodeDM spawns it, room for its parts, on a
    // team (-1: none yet, as the prefab has it).
    protected static shipManager Ship(Vector3 position, int partCount = 0, int team = -1, params Type[] extra)
    {
        var prefab = EngineHost.NewPrefab("airship", new[] { typeof(Rigidbody), typeof(shipProps), typeof(shipManager) }.Concat(extra).ToArray());
        var sm = prefab.GetComponent<shipManager>();
        sm.rb = prefab.GetComponent<Rigidbody>();
        sm.rb.useGravity = false; // the ship applies its own gravity (gravityForce)
        sm.rb.mass = 1000;
        sm.sProps = prefab.GetComponent<shipProps>();
        sm.sProps.sm = sm;
        sm.sProps.blip = Child(prefab, "blip");
        sm.sProps.blipRenderer = Child(sm.sProps.blip, "core", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        sm.sProps.allyRend = Child(sm.sProps.blip, "ally", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        sm.sProps.skullRend = Child(sm.sProps.blip, "skull", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        Set(sm, "bountyAmountText", Child(sm.sProps.blip, "bounty", typeof(TextMeshPro)).GetComponent<TextMeshPro>());
        sm.propSpin = Child(prefab, "propSpin", typeof(AudioSource)).GetComponent<AudioSource>();
        sm.tireLoop = Child(prefab, "tireLoop", typeof(AudioSource)).GetComponent<AudioSource>();
        var mat = new Material((Shader)null) { mainTexture = new Texture2D(1, 1) };
        mat.SetTexture("_SpecularTex", new Texture2D(1, 1));
        sm.partMaterials = Enumerable.Repeat(mat, 11).ToArray();
        sm.universalPartMaterial = mat;
        Set(sm, "mapMarkerPrefab", EngineHost.NewPrefab("mapMarker", typeof(SpriteRenderer), typeof(Note)));
        var ship = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<shipManager>();
        NetworkServer.Spawn(ship.gameObject);
        ship.sProps.parts = new shipPart[partCount];
        ship.team = ship.spawnedOnTeam = team;
        return ship;
    }

    // A part prefab: collider, shipPart and the part's own class (its serialized fields from json, its shipPart field linked).
    protected static GameObject PartPrefab<T>(string json = "{}") where T : Component
    {
        var prefab = EngineHost.NewPrefab(typeof(T).Name, typeof(BoxCollider), typeof(shipPart), typeof(T));
        prefab.layer = 11; // in damageManager.defaultDamageMask and the drones' collision mask, not an explosion obstacle
        var sp = prefab.GetComponent<shipPart>();
        sp.props = new partProps { maxHp = 100, neighbors = new int[0] };
        JsonUtility.FromJsonOverwrite(json, prefab.GetComponent<T>());
        foreach (var f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            if (f.FieldType == typeof(shipPart)) f.SetValue(prefab.GetComponent<T>(), sp);
        return prefab;
    }

    // AirshipGenerator.AddPartToNodeDM.
    protected static shipPart AddPart(shipManager ship, GameObject prefab, ushort partNum, Vector3 localPosition)
    {
        var sp = Object.Instantiate(prefab, ship.transform).GetComponent<shipPart>();
        sp.transform.localPosition = localPosition;
        sp.partNum = partNum;
        sp.sm = ship;
        ship.sProps.parts[partNum] = sp;
        sp.groupNum = -1;
        sp.syncProps(ship);
        sp.initialize.Invoke();
        return sp;
    }

    // The world scene's GMData with its scoreboard (row prefab as the scene has it), on the game's network manager as a server.
    // Client RPCs run where they are called (no weaver), so a test that needs the local player's view sets playercontrol.localPC.
    protected static GMData Match()
    {
        var go = new GameObject("GMData");
        go.SetActive(false);
        var gm = go.AddComponent<GMData>();
        Set(gm, "scoreboardPlayerPrefab", ScoreboardRow());
        Set(gm, "scoreboardContent", UI("Scoreboard", null).transform);
        go.SetActive(true);
        Xunit.Assert.True(new GameObject("NetworkManager").AddComponent<lobbyOverrides>().StartServer());
        return gm;
    }

    // The scoreboard's row prefab (GMData.scoreboardPlayerPrefab) with its popup.
    protected static ScoreboardPlayer ScoreboardRow()
    {
        var row = EngineHost.NewPrefab("ScoreboardPlayer", typeof(RectTransform), typeof(ScoreboardPlayer));
        var scp = row.GetComponent<ScoreboardPlayer>();
        GameObject Plain(string name, Transform parent) { var g = new GameObject(name); g.transform.SetParent(parent); return g; }
        var popup = UI("popup", row.transform, typeof(ScPPopup)).GetComponent<ScPPopup>();
        foreach (var b in new[] { "kickButton", "addAllyButton", "removeAllyButton", "inviteButton", "profileButton", "unmute", "mute", "unban", "ban", "faction" })
            Set(popup, b, Plain(b, popup.transform));
        foreach (var g in new[] { "allyIndicator", "reverseAllyIndicator", "crewStopper" })
            Set(scp, g, Plain(g, row.transform));
        foreach (var t in new[] { "playerName", "shipDamage", "shipRepair", "kills" })
            Set(scp, t, UI(t, row.transform, typeof(Text)).GetComponent<Text>());
        Set(scp, "popup", popup);
        return scp;
    }

    // A player as the player prefab is made (playerHP, playercontrol, commands, inventory, third-person skeleton), spawned
    // with its own commands for messages to it alone, and put on a team as the team assignment (SetPlayerTeam) does.
    protected static playerHP Player(int team, bool captain, string alias)
    {
        var skele = EngineHost.NewPrefab("TPSkele", typeof(Animator), typeof(thirdPersonAnimationManager));
        var tpam = skele.GetComponent<thirdPersonAnimationManager>();
        tpam.skeleton = skele.GetComponent<Animator>();
        tpam.tools = new GameObject[0];
        var prefab = EngineHost.NewPrefab("Player", typeof(NetworkIdentity), typeof(CharacterController), typeof(playerHP), typeof(playercontrol), typeof(commands), typeof(playerInventory));
        prefab.GetComponent<NetworkIdentity>().localPlayerAuthority = true;
        var pc = prefab.GetComponent<playercontrol>();
        pc.cc = prefab.GetComponent<CharacterController>(); pc.TPSkele = skele;
        pc.hpModule = prefab.GetComponent<playerHP>(); pc.cmds = prefab.GetComponent<commands>(); pc.inventory = prefab.GetComponent<playerInventory>();
        pc.hpModule.pc = pc; pc.hpModule.hpMax = 100; pc.cmds.pc = pc;
        var p = Object.Instantiate(prefab).GetComponent<playerHP>();
        NetworkServer.Spawn(p.gameObject);
        var solo = new GameObject("solo", typeof(commands)).GetComponent<commands>();
        solo.pc = p.pc;
        NetworkServer.Spawn(solo.gameObject);
        p.pc.cmds.onlyThisUser = solo;
        p.alias = alias; p.hp = p.hpMax; p.isCaptain = captain;
        p.SetTeam(team, 0);
        GMData.GMDataScript.teamData[team].AddPlayerToTeam(p);
        GMData.GMDataScript.UpdatePlayerScoreboardData(p, p.pc.cmds.scp);
        return p;
    }

    // Another player in the start's world: a game player from the start's player prefab, spawned by the server with its own
    // commands for messages to it alone, and put on a team as the team assignment (SetPlayerTeam) does.
    protected static playerHP RemotePlayer(int team, bool captain, string alias)
    {
        var p = Object.Instantiate(((lobbyOverrides)NetworkManager.singleton).gamePlayerPrefab).GetComponent<playerHP>();
        NetworkServer.Spawn(p.gameObject);
        p.pc.cmds.SpawnSoloCommands();
        p.alias = alias; p.hp = p.hpMax; p.isCaptain = captain;
        p.SetTeam(team, 0);
        GMData.GMDataScript.teamData[team].AddPlayerToTeam(p);
        GMData.GMDataScript.UpdatePlayerScoreboardData(p, p.pc.cmds.scp);
        return p;
    }

    // A part as the hangar's part list (buildPrefabs) holds it.
    protected static GameObject Part(int id, string name, Action<cubeProps> rule = null)
    {
        var go = EngineHost.NewPrefab(name, typeof(cubeProps));
        var cp = go.GetComponent<cubeProps>();
        cp.objID = id; cp.cubeName = name;
        rule?.Invoke(cp);
        return go;
    }

    // The hangar's garage and focus (their Awake only: garageObj and the part list) with its part palette (cubeDepot);
    // returned inactive for the caller's own pieces.
    protected static garage Garage(params GameObject[] parts)
    {
        var bpf = new GameObject("BuildPrefabs");
        bpf.SetActive(false);
        bpf.AddComponent<buildPrefabs>().prefabs = parts;
        bpf.SetActive(true);
        var hangar = new GameObject("Hangar");
        hangar.SetActive(false);
        var fc = hangar.AddComponent<focus>();
        fc.bpfPrefab = bpf;
        fc.HUD = new GameObject("HUD");
        var g = hangar.AddComponent<garage>();
        g.fc = fc;
        foreach (var size in new[] { "light", "medium", "heavy" })
            foreach (var bar in new[] { "Lift", "Mass", "Fp", "NextFp" })
                Set(g, size + "Meter" + bar, UI(size + bar, hangar.transform).GetComponent<RectTransform>());
        fc.enabled = g.enabled = false;
        var button = EngineHost.NewPrefab("PartButton", typeof(RectTransform), typeof(Button), typeof(TextMeshProUGUI), typeof(UICustomButton));
        var ucb = button.GetComponent<UICustomButton>();
        ucb.button = button.GetComponent<Button>(); ucb.text1 = button.GetComponent<TextMeshProUGUI>();
        g.cd = UI("PartPalette", hangar.transform, typeof(cubeDepot)).GetComponent<cubeDepot>();
        Set(g.cd, "buttonPrefab", button);
        Set(g.cd, "buttonParent", UI("Buttons", g.cd.transform).transform);
        return g;
    }

    // The names on the palette's buttons after a frame.
    protected static string[] Palette(cubeDepot depot)
    {
        EngineHost.RunFrame();
        return depot.GetComponentsInChildren<UICustomButton>().Select(b => b.text1.text).ToArray();
    }

    [Serializable] class ChallengeFile { public QuestManager.ChallengeData[] data; }

    // QuestManager on its canvas as the hangar scene has it (meta progress, loaded from the data folder in Awake): challenge
    // names and goals from its data file, quests, daily quests, its menus (Research, Challenges, Cosmetics, Stockpile,
    // Tutorials, CargoHaul, Quests: all closed) and their entry templates.
    protected static QuestManager Quests()
    {
        var canvas = new GameObject("QuestCanvas", typeof(RectTransform), typeof(Canvas));
        canvas.SetActive(false);
        var qt = canvas.transform;
        var menus = new[] { "Research", "Challenges", "Cosmetics", "Stockpile", "Tutorials", "CargoHaul", "Quests" }.Select(n => UI(n, qt, typeof(Image))).ToArray();
        var qlist = menus[6].AddComponent<QuestList>();
        var qm = canvas.AddComponent<QuestManager>();
        ChallengeEntry Entry(string n, Transform p)
        {
            var e = UI(n, p, typeof(ChallengeEntry)).GetComponent<ChallengeEntry>();
            e.gameObject.SetActive(false);
            e.progressBar = UI("Bar", e.transform).GetComponent<RectTransform>();
            e.challengeName = Label("Name", e.transform); e.newText = Label("New", e.transform); e.challengeProgress = Label("Progress", e.transform);
            e.border = UI("Border", e.transform);
            return e;
        }
        var datum = Enum.GetNames(typeof(QuestManager.Challenge)).Select(n => new QuestManager.ChallengeData { name = n, shortName = n, description = n, goal = n == "none" ? 0 : 1 }).ToArray();
        var quests = Enumerable.Range(0, 16).Select(i => new QuestManager.Quest
        {
            questName = "Quest " + i, questDescription = "", completionChallenge = QuestManager.Challenge.unachievable, completionReward = new cubeProps.PartCost(),
            questStages = new[] { new QuestManager.QuestStage { questChallenge = (QuestManager.Challenge)(i + 1), requiresChallenges = new QuestManager.Challenge[0] } },
            menuHeader = Label("Quest" + i, menus[6].transform).transform,
        }).ToArray();
        var dummy = UI("PlayerDummy", qt, typeof(PlayerDummy)).GetComponent<PlayerDummy>();
        dummy.tools = new[] { UI("Body", dummy.transform) }; dummy.bump = new[] { 0f }; dummy.origin = dummy;
        dummy.cosmeticAnchors = new PlayerCosmeticAnchor[0]; dummy.teamColoredRends = new TeamColoredRender[0];
        var dailies = new[] { (QuestManager.Challenge)2, (QuestManager.Challenge)3 };
        foreach (var (f, v) in new (string, object)[] {
            ("importableChatData", new TextAsset(JsonUtility.ToJson(new ChallengeFile { data = datum }))), ("allQuests", quests),
            ("cosmeticData", new QuestManager.CosmeticData[0]), ("cosmeticGroups", new QuestManager.CosmeticGroup[0]),
            ("testDummy", dummy), ("dummySwivel", UI("DummySwivel", qt).transform),
            ("shipColorPaletteBase", new Texture2D(16, 16)), ("shipSpecularPaletteBase", new Texture2D(16, 16)),
            ("shipCosmeticPreviewMaterial", new Material(Shader.Find("Standard"))),
            ("challengeEntryProto", Entry("ChallengeEntry", menus[1].transform)), ("cosmeticEntryProto", Entry("CosmeticEntry", menus[2].transform)),
            ("researchMenu", menus[0]), ("challengeMenu", menus[1]), ("cosmeticMenu", menus[2]), ("stockpileMenu", menus[3]),
            ("tutorialMenu", menus[4]), ("cargoHaulMenu", menus[5]), ("questMenu", qlist), ("shipSwapMenu", UI("ShipSwap", qt)),
            ("dailyQuestsEasy", dailies), ("dailyQuestsMedium", dailies), ("dailyQuestsHard", dailies) })
            Set(qm, f, v);
        var qp = menus[6].transform;
        foreach (var (f, v) in new (string, object)[] {
            ("qm", qm), ("completeQuestsHeader", UI("Complete", qp).transform), ("uncompleteQuestsHeader", UI("Open", qp).transform),
            ("unclaimedQuestsHeader", UI("Unclaimed", qp).transform), ("claimRewardButton", UI("ClaimReward", qp)),
            ("claimRewardText", Label("ClaimRewardText", qp)), ("trackButtonText", Label("TrackText", qp)), ("trackQuestButton", UI("Track", qp)),
            ("questObjectiveProto", Entry("Objective", qp)), ("descriptionText", Label("Description", qp)) })
            Set(qlist, f, v);
        foreach (var m in menus) m.SetActive(false);
        canvas.SetActive(true);
        return qm;
    }

    // The world's HUD (WorldScene): the menus it switches between, the crew-orders menu, the quest popup, the tool slots, and
    // for every marker style a compass marker and an objective entry (hide button).
    protected static UI_HUDManager Hud()
    {
        var hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        hud.SetActive(false);
        var hm = hud.AddComponent<UI_HUDManager>();
        var t = hud.transform;
        hm.allMenus = Enumerable.Range(0, 12).Select(i => UI("Menu" + i, t)).ToArray();
        hm.HUDContainer = UI("HUDContainer", t);
        hm.a = hud.AddComponent<Animator>();
        hm.mapCamera = UI("MapCamera", t, typeof(Camera)).GetComponent<Camera>();
        var orders = UI("CrewOrders", hm.allMenus[2].transform);
        orders.SetActive(false);
        var compass = EngineHost.NewPrefab("CompassMarker", typeof(RectTransform));
        Child(compass, "Distance", typeof(RectTransform), typeof(Text));
        var objective = UI("Objective", t, typeof(ObjectiveButton));
        var ob = objective.GetComponent<ObjectiveButton>();
        Label("Label", objective.transform);
        ob.primaryButton = UI("Go", objective.transform, typeof(Button)).GetComponent<Button>();
        ob.hideButton = UI("Hide", objective.transform, typeof(Button)).GetComponent<Button>();
        Set(ob, "buttonText", Label("HideLabel", ob.hideButton.transform));
        objective.SetActive(false);
        foreach (var (f, v) in new (string, object)[] {
            ("reconnectOverlay", UI("Reconnect", t)), ("crewOrdersMenu", orders), ("targettingToolTipText", Label("Tooltip", orders.transform)),
            ("firepowerStatusText", Label("Firepower", orders.transform)), ("compassMarks", UI("Compass", t).transform),
            ("compassMarksWrapped", UI("CompassWrapped", t).transform), ("markerAnchor", UI("Markers", t).transform),
            ("questNameText", Label("QuestName", t)), ("questRewardText", Label("QuestReward", t)), ("rewardSubtextText", Label("QuestSubtext", t)),
            ("slotImages", Enumerable.Range(0, 3).Select(i => UI("Slot" + i, t, typeof(Image)).GetComponent<Image>()).ToArray()),
            ("toolImages", Enumerable.Range(0, 3).Select(i => UI("Icon" + i, t, typeof(RawImage)).GetComponent<RawImage>()).ToArray()),
            ("compassMarkerPrefabs", Enumerable.Repeat(compass, 32).ToArray()), ("objectivePrefabs", Enumerable.Repeat(objective, 32).ToArray()),
            ("mapMarkerPrefabs", new GameObject[32]) })
            Set(hm, f, v);
        t.Find("Reconnect").gameObject.SetActive(false);
        hud.SetActive(true);
        return hm;
    }

    // The world map as the world scene has it: 4 x 4 cells of 1024 m, one island ("Home Isle", a Resources cell, not
    // discoverable) at home; onIsland adds the island's own pieces to its prefab.
    protected static CellManager WorldMap(Vector2Int home, Action<GameObject> onIsland = null)
    {
        var go = new GameObject("CellManager");
        go.SetActive(false);
        var cells = go.AddComponent<CellManager>();
        cells.mapSize = 4;
        cells.cellSize = 1024;
        var island = EngineHost.NewPrefab("Home Isle", typeof(CellData));
        island.GetComponent<CellData>().location = home;
        island.GetComponent<CellData>().discoverable = false;
        onIsland?.Invoke(island);
        EngineHost.RegisterResource("Cells/Home Isle", island);
        cells.cellsOnMap = new CellData[1];
        cells.cellAddresses = new[] { "Cells/Home Isle" };
        cells.influenceMapDisplayPrefab = EngineHost.NewPrefab("InfluenceMap", typeof(InfluenceMapDisplay));
        go.SetActive(true);
        return cells;
    }

    // A started host whose player prefab carries the player's commands, and the local player on the host's own player.
    protected static playercontrol HostPlayer()
    {
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.playerPrefab = EngineHost.NewPrefab("Player", typeof(NetworkIdentity), typeof(commands));
        nm.StartHost();
        var pc = LocalPlayer();
        pc.cmds = nm.client.connection.playerControllers[0].gameObject.GetComponent<commands>();
        pc.cmds.pc = pc;
        pc.hpModule.pc = pc;
        return pc;
    }

    protected static GameObject Button(string name, Transform parent, UnityEngine.Events.UnityAction onClick)
    {
        var go = UI(name, parent, typeof(Image), typeof(Button));
        if (onClick != null) go.GetComponent<Button>().onClick.AddListener(onClick);
        return go;
    }

    // Scene "multiplayerLobby": lobbyOverrides as the NetworkManager (with the lobby player prefab), DMManager's lobby menu
    // (IP field and Join), DMTeamManager (inactive until the server spawns it) with its crew pages, ship blocks and maps.
    protected static DMManager MultiplayerLobby()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        if (!ServerBrowser.sb) new GameObject("ServerBrowser").AddComponent<ServerBrowser>();
        if (!NetworkManager.singleton)
        {
            var nm = new GameObject("NetworkManager");
            nm.SetActive(false);
            nm.tag = "network";
            var lo = nm.AddComponent<lobbyOverrides>();
            lo.lobbyScene = "multiplayerLobby";
            lo.playScene = "deathmatch";
            lo.maxPlayers = 16;
            lo.lobbyPlayerPrefab = LobbyPlayerPrefab();
            nm.SetActive(true);
        }
        var canvas = new GameObject("LobbyCanvas", typeof(RectTransform), typeof(Canvas));
        canvas.SetActive(false);
        var root = UI("DMManager", canvas.transform);
        var dmtmGo = new GameObject("DMTeamManager");
        dmtmGo.SetActive(false);
        var dmtm = dmtmGo.AddComponent<DMTeamManager>();
        var dm = root.AddComponent<DMManager>();
        dmtm.version = "1.0";
        dmtm.connectingToServerOverlay = UI("ConnectingToServer", root.transform);

        var main = UI("Main", root.transform);
        var mp = UI("Multiplayer", main.transform);
        dm.ipField = UI("IP", main.transform, typeof(InputField));
        dm.ipField.GetComponent<InputField>().onEndEdit.AddListener(dm.submitIP);
        Button("Join", mp.transform, () => dm.connect2IP());
        var connecting = UI("Connecting", root.transform);
        Label("Icon", connecting.transform); Label("Spinner", connecting.transform); Label("Status", connecting.transform);
        connecting.SetActive(false);
        dm.attemptingConnectionButton = connecting;
        dm.multiplayerButtons = mp;
        dm.disconnectButton = UI("Disconnect", root.transform);
        dm.disconnectButton.SetActive(false);
        dm.allUIObjects = root;
        dm.gameModeSelector = UI("GameMode", root.transform, typeof(Image), typeof(Dropdown)).GetComponent<Dropdown>();
        dm.gameModeSelector.targetGraphic = dm.gameModeSelector.GetComponent<Image>();
        dm.mapSelector = UI("Map", root.transform, typeof(Dropdown)).GetComponent<Dropdown>();
        var hostOptions = UI("HostOptions", root.transform);
        hostOptions.SetActive(false);
        root.AddComponent<sideMenuManager>().menus = new[] { main, null, hostOptions };
        // DMTeamManager's crews UI (as LobbyScene): menu pages, a ship block template per crew slot, the maps of each mode,
        // where the player blocks and crew rows go
        var pages = new[] { "Roles", "", "Captain", "SelectShip", "ShipReady", "Contracts", "", "Battlefield" }
            .Select((n, i) => n == "" ? null : UI(n, root.transform)).ToArray();
        foreach (var p in pages.Skip(1)) if (p) p.SetActive(false);
        var block = UI("ShipBlock", pages[0].transform);
        var ecb = block.AddComponent<ExpeditionCaptainBlock>();
        ecb.captainNameText = Label("Captain", block.transform); ecb.crewText = Label("Crew", block.transform);
        ecb.captainButton = Button("TakeCaptain", block.transform, null).GetComponent<Button>();
        ecb.joinButton = Button("JoinCrew", block.transform, null).GetComponent<Button>();
        block.SetActive(false);
        dmtm.ExpeditionMenus = pages;
        dmtm.redCaptainButton = Button("JoinRedTeam", pages[7].transform, null);
        dmtm.maps = new[] { new MapCollection { maps = new[] { Map(8, 1, true) } }, new MapCollection { maps = new[] { Map(2, 4, false) } } };
        dmtm.pbAnchor = UI("Players", root.transform).transform;
        dmtm.playerCrewInfo = new DMTeamManager.PlayerCrewInfo { crewMemberBlockParent = UI("Crew", root.transform).transform };
        Set(dmtm.playerCrewInfo, "crewPrivateText", Label("Privacy", root.transform));
        Set(dmtm.playerCrewInfo, "crewPrivateText2", Label("Privacy2", root.transform));
        var mass = UI("MassBalance", root.transform);
        Set(dmtm, "shipBlockPrefab", block);
        Set(dmtm, "massBalance", mass.GetComponent<RectTransform>());
        Set(dmtm, "t1MassText", Label("Team1", mass.transform));
        Set(dmtm, "t2MassText", Label("Team2", mass.transform));
        Set(dmtm, "teamCaptainColor", Enumerable.Repeat(Color.blue, 16).ToArray());
        Set(dmtm, "massBrackets", new[] { 0, 10000, 20000, 40000, 1000000 });
        Set(dmtm, "clanSelectSlider", UI("Faction", root.transform, typeof(Dropdown)).GetComponent<Dropdown>());
        Set(dmtm, "contractSelectors", new ContractSelector[0]);
        var preview = new GameObject("ShipPreview");
        preview.SetActive(false);
        dmtm.brManager = preview.AddComponent<BackgroundManager>();
        dmtm.brManager.shipLocation = preview.transform;
        Set(dmtm.brManager, "camAnchor", new GameObject("CamAnchor").transform);
        Set(dmtm.brManager, "pitchController", new GameObject("Pitch").transform);
        Set(dmtm.brManager, "camTran", new GameObject("PreviewCamera").transform);
        preview.SetActive(true);
        Set(dm, "dmtm", dmtm);
        Set(dm, "communityPlayPopup", UI("CommunityPlay", root.transform));
        Set(dm, "communityPlayTimer", Label("Timer", root.transform));
        Set(dm, "JoinInProgressWarningPopup", UI("JoinInProgressWarning", root.transform));
        canvas.SetActive(true);
        return dm;
    }

    // A map prefab: its rules (MapData; ExpeditionMapData for the expedition).
    static GameObject Map(int teams, int ships, bool expedition)
    {
        var go = EngineHost.NewPrefab("Archipelago", expedition ? typeof(ExpeditionMapData) : typeof(MapData));
        var md = go.GetComponent<MapData>();
        md.teams = teams; md.maxShipsPerTeam = ships; md.ffa = md.lockLastTeam = md.captainInProgress = md.allowSiege = md.allowForts = expedition;
        md.allowWaterCraft = md.allowLandships = true;
        md.maxGlobalMass = 400000;
        return go;
    }

    // The lobby player (lobbyPlayerManager) with its name tag block, crew row and default ship (an empty save).
    static NetworkLobbyPlayer LobbyPlayerPrefab()
    {
        var pb = EngineHost.NewPrefab("PlayerBlock", typeof(RectTransform), typeof(Image), typeof(PlayerBlock)).GetComponent<PlayerBlock>();
        pb.rt = pb.GetComponent<RectTransform>();
        pb.nameTagBackground = pb.GetComponent<Image>();
        pb.nameTag = Label("Name", pb.transform);
        pb.isYouFlag = UI("Flag", pb.transform, typeof(Image)).GetComponent<Image>();
        var cb = EngineHost.NewPrefab("CrewMember", typeof(RectTransform), typeof(CrewMemberBlock)).GetComponent<CrewMemberBlock>();
        cb.nameText = Label("Name", cb.transform); cb.roleText = Label("Role", cb.transform);
        cb.kickButtonButton = UI("Kick", cb.transform, typeof(Image), typeof(Button)).GetComponent<Button>();
        var lp = EngineHost.NewPrefab("LobbyPlayer", typeof(NetworkIdentity), typeof(NetworkLobbyPlayer), typeof(lobbyPlayerManager));
        lp.tag = "Player";
        var lpm = lp.GetComponent<lobbyPlayerManager>();
        lpm.pb = pb;
        Set(lpm, "crewBlockPrefab", cb.gameObject);
        var ms = new System.IO.MemoryStream();
#pragma warning disable SYSLIB0011
        new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(ms,
            new SaveData3 { version = 1, objID = new int[0], rot = new byte[0], posx = new byte[0], posy = new byte[0], posz = new byte[0], savedWeaponGroups = new sbyte[0] });
#pragma warning restore SYSLIB0011
        var ship = new TextAsset();
        typeof(TextAsset).GetField("data", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ship, ms.ToArray());
        Set(lpm, "defaultShips", new[] { ship });
        return lp.GetComponent<NetworkLobbyPlayer>();
    }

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

    // What the world's ship prefab adds for a ship that flies: its position sync, rented sounds and engine sounds.
    protected static void ShipSounds(shipManager ship)
    {
        ship.positionSync = ship.gameObject.AddComponent<syncPos>();
        Set(ship.positionSync, "sm", ship);
        var sounds = new GameObject("Sounds");
        sounds.SetActive(false);
        sounds.transform.SetParent(ship.transform, false);
        ship.rentASound = sounds.AddComponent<RentASound>();
        var sound = EngineHost.NewPrefab("Sound", typeof(AudioSource));
        sound.GetComponent<AudioSource>().clip = new AudioClip { length = 1 };
        Set(ship.rentASound, "RentableSounds", Enumerable.Range(0, 8).Select(i => new RentASound.RentableSound(sound, 2, sounds.transform)).ToArray());
        sounds.SetActive(true);
        foreach (var f in new[] { "creek", "engineHuff", "autoRepairSound" }) Set(ship, f, ship.gameObject.AddComponent<AudioSource>());
    }
}
