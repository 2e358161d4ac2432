// Scene "multiplayerLobby": crews, captains and ships before launch. The host's NetworkManager (lobbyOverrides),
// DMManager (lobby menu, kept into the world), DMTeamManager (crews and ships) and the prefabs the lobby spawns.
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

static partial class Scenes
{
    static void Lobby()
    {
        Camera();
        LW.ServerSettings();
        if (!ServerBrowser.sb) Make("ServerBrowser", null, typeof(ServerBrowser));
        if (!NetworkManagerPresent()) LW.NetworkManager();
        if (!buildPrefabs.bpf) Parts.NewBuildPrefabs();
        if (DMManager.mainMenu) return; // the lobby menu lives on (DontDestroyOnLoad)

        // The lobby canvas: DMManager's object holds the lobby UI; DMTeamManager is a networked scene object beside it.
        var canvas = LW.Inactive("LobbyCanvas", null, typeof(RectTransform), typeof(Canvas));
        var root = Make("DMManager", canvas.transform, typeof(RectTransform));
        var ui = LW.Panel("Lobby", root.transform);
        var dmtmGo = LW.Inactive("DMTeamManager", null, typeof(DMTeamManager));
        var dm = root.AddComponent<DMManager>();
        var dmtm = dmtmGo.GetComponent<DMTeamManager>();

        // host / solo / join: the multiplayer buttons
        var main = LW.Panel("Main", ui.transform);
        var mp = LW.Panel("Multiplayer", main.transform);
        LW.Button("Host", mp.transform, dm.host);
        LW.Button("Solo", mp.transform, dm.localSingle);
        var ip = LW.Input("IP", main.transform, dm.submitIP);
        LW.Button("Join", mp.transform, () => dm.connect2IP());
        LW.Button("ToHangar", ui.transform, dm.toHangar);
        LW.ServerBrowserPanel(dm, ui.transform);
        var connecting = LW.Panel("Connecting", ui.transform);
        LW.Text("Icon", connecting.transform, ""); LW.Text("Spinner", connecting.transform, ""); LW.Text("Status", connecting.transform, "Connecting");
        connecting.SetActive(false);
        var disconnect = LW.Button("Disconnect", ui.transform, dm.DisconnectInLobby);
        disconnect.SetActive(false);
        var launch = LW.Panel("HostOptions", ui.transform);
        LW.Button("Launch", launch.transform, dmtm.LoadInLate);
        var gameMode = LW.Dropdown("GameMode", launch.transform, "Expedition", "Battlefield");
        gameMode.onValueChanged.AddListener(dmtm.DropDownSelectGameMode);
        var map = LW.Dropdown("Map", launch.transform, "Archipelago");
        map.onValueChanged.AddListener(dmtm.ServerSetMap);
        var community = LW.Panel("CommunityPlay", ui.transform);
        var timer = LW.Text("Timer", community.transform, "");
        var joinWarning = LW.Panel("JoinInProgressWarning", ui.transform);
        joinWarning.SetActive(false);
        var controls = LW.Panel("Controls", canvas.transform); // control hints shown in the world (turret, controlStation)
        dm.allUIObjects = ui;
        dm.multiplayerButtons = mp;
        dm.disconnectButton = disconnect;
        dm.attemptingConnectionButton = connecting;
        dm.ipField = ip.gameObject;
        dm.gameModeSelector = gameMode;
        dm.mapSelector = map;
        dm.toHangarButton = ui.transform.Find("ToHangar").gameObject;
        dm.defaultControlsMan = LW.Text("Walking", controls.transform, "WASD move, Space jump, E use").gameObject;
        dm.defaultControlsGunner = LW.Text("Gunning", controls.transform, "Mouse aim, Left click fire, E leave").gameObject;
        dm.defaultControlsPilot = LW.Text("Piloting", controls.transform, "W/S thrust, A/D turn, Space/LeftControl lift, 1-4 fire groups, E leave").gameObject;
        foreach (Transform c in controls.transform) c.gameObject.SetActive(false);
        LW.Set(dm, "dmtm", dmtm);
        LW.Set(dm, "communityPlayPopup", community);
        LW.Set(dm, "communityPlayTimer", timer);
        LW.Set(dm, "JoinInProgressWarningPopup", joinWarning);

        // the side menu pages (sideMenuManager: 0 main, 2 in a lobby)
        var side = ui.AddComponent<sideMenuManager>();
        side.menus = new[] { main, null, launch };
        launch.SetActive(false);

        // crews: one block per ship slot, made from the template; the player list; the crew panel
        var pages = new GameObject[8];
        string[] pageNames = { "Roles", "", "Captain", "SelectShip", "ShipReady", "Contracts", "", "Battlefield" };
        for (int i = 0; i < pages.Length; i++)
            if (pageNames[i] != "") { pages[i] = LW.Panel(pageNames[i], ui.transform); pages[i].SetActive(i == 0); }
        var ships = LW.Panel("Ships", pages[0].transform);
        var block = LW.Panel("ShipBlock", ships.transform);
        var ecb = block.AddComponent<ExpeditionCaptainBlock>();
        ecb.captainNameText = LW.Text("Captain", block.transform, "Open");
        ecb.crewText = LW.Text("Crew", block.transform, "");
        ecb.captainButton = LW.Button("TakeCaptain", block.transform, null).GetComponent<Button>();
        ecb.joinButton = LW.Button("JoinCrew", block.transform, null).GetComponent<Button>();
        block.SetActive(false);
        LW.Button("Spectate", pages[0].transform, dmtm.Spectate);
        LW.Button("UseHangarShip", pages[2].transform, dmtm.SwapToHangarShip);
        LW.Button("UseExampleShip", pages[2].transform, dmtm.SwapToExampleShip);
        LW.Button("Abandon", pages[2].transform, dmtm.Spectate);
        LW.Button("UseHangarShip", pages[4].transform, dmtm.SwapToHangarShip);
        LW.Button("PrivateCrew", pages[4].transform, dmtm.TogglePrivateCrew);
        LW.Button("CaptainSharePlus", pages[4].transform, () => dmtm.ChangeCaptainShare(1));
        LW.Button("CaptainShareMinus", pages[4].transform, () => dmtm.ChangeCaptainShare(-1));
        LW.Button("CrewSharePlus", pages[4].transform, () => dmtm.ChangeCrewShare(1));
        LW.Button("CrewShareMinus", pages[4].transform, () => dmtm.ChangeCrewShare(-1));
        LW.Button("Abandon", pages[4].transform, dmtm.Spectate);
        var fortButton = LW.Button("SelectFort", pages[4].transform, dmtm.RequestShowFortSelectMenu);
        var siegeButton = LW.Button("SelectSiegeShip", pages[4].transform, dmtm.RequestShowSiegeShipSelectMenu);
        var players = LW.Panel("Players", ui.transform);
        var crewPanel = LW.Panel("Crew", ui.transform);
        var crewInfo = new DMTeamManager.PlayerCrewInfo { crewMemberBlockParent = crewPanel.transform };
        LW.Set(crewInfo, "crewPrivateText", LW.Text("Privacy", crewPanel.transform, ""));
        LW.Set(crewInfo, "crewPrivateText2", LW.Text("Privacy2", pages[4].transform, ""));
        var shares = LW.Panel("Shares", pages[4].transform);
        var mass = LW.Panel("MassBalance", ui.transform);
        var faction = LW.Dropdown("Faction", ui.transform);
        var overlay = LW.Text("ConnectingToServer", ui.transform, "Connecting to server...").gameObject;
        overlay.SetActive(false);

        dmtm.pbAnchor = players.transform;
        dmtm.playerCrewInfo = crewInfo;
        dmtm.connectingToServerOverlay = overlay;
        dmtm.ExpeditionMenus = pages;
        dmtm.redCaptainButton = LW.Button("JoinRedTeam", pages[7].transform, () => dmtm.ButtonRegisterPlayerAsCaptain(1));
        dmtm.version = "1.0";
        dmtm.maps = new[] { new MapCollection { maps = new[] { LW.Map("Archipelago", 8, 1, true) } },
                            new MapCollection { maps = new[] { LW.Map("Archipelago", 2, 4, false) } } };
        dmtm.brManager = LW.ShipPreview();
        LW.Set(dmtm, "shipBlockPrefab", block);
        LW.Set(dmtm, "massBalance", mass.GetComponent<RectTransform>());
        LW.Set(dmtm, "t1MassText", LW.Text("Team1", mass.transform, "0K"));
        LW.Set(dmtm, "t2MassText", LW.Text("Team2", mass.transform, "0K"));
        LW.Set(dmtm, "teamCaptainColor", new[] { Color.blue, Color.red, Color.green, Color.yellow, new Color(0, 1, 1), new Color(1, 0, 1), Color.white, Color.grey,
            Color.blue, Color.red, Color.green, Color.yellow, new Color(0, 1, 1), new Color(1, 0, 1), Color.white, Color.grey });
        LW.Set(dmtm, "gold", new Color(1f, 0.84f, 0f));
        LW.Set(dmtm, "massBrackets", new[] { 0, 10000, 20000, 40000, 1000000 });
        LW.Set(dmtm, "clanSelectSlider", faction);
        LW.Set(dmtm, "captainSharesText", LW.Text("Captain", shares.transform, "3"));
        LW.Set(dmtm, "crewSharesText", LW.Text("Crew", shares.transform, "1"));
        LW.Set(dmtm, "shipSelectButtonText", LW.Text("SelectButton", pages[3].transform, "Select Ship"));
        LW.Set(dmtm, "shipSelectHeaderText", LW.Text("Header", pages[3].transform, "Ship Cost"));
        LW.Set(dmtm, "fortSelectButton", fortButton);
        LW.Set(dmtm, "siegeShipSelectButton", siegeButton);
        LW.Set(dmtm, "contractSelectors", new ContractSelector[0]);
        LW.ShipSelect(dmtm, pages);
        LW.AICrews(dmtm, pages[0]);

        canvas.SetActive(true); // DMTeamManager stays inactive until the server spawns it
    }

    // The dedicated server build (run with -batchmode -nographics, the arguments the game relaunches itself with): its scene 0
    // is the lobby, with the chat (the server's console) and hostReset in server mode, so DMManager hosts at once, a server
    // with no local client (DMManager.host in scene 0); the world stays scene 1, as DMManager.refreshLobby reads it.
    public static void RegisterServer()
    {
        EngineHost.RegisterScene("multiplayerLobby", () =>
        {
            UnityEngine.Object.DontDestroyOnLoad(HangarScene.InputObject());
            HangarScene.ChatCanvas().SetActive(true);
            Lobby();
            var reset = LW.Inactive("hostReset", null, typeof(hostReset));
            reset.GetComponent<hostReset>().ServerMode = true;
            reset.SetActive(true);
        });
        EngineHost.RegisterScene("deathmatch", World);
        EngineHost.RegisterScene("build", Hangar);
    }

    static bool NetworkManagerPresent() => UnityEngine.Networking.NetworkManager.singleton;

    // Lobby/world helpers (own names: the other scene files share this partial class).
    static partial class LW
    {
        public static void Set(object o, string field, object value) => Parts.Set(o, field, value);

        // A scene object to fill in before its components wake (as the scene file's serialized fields are).
        public static GameObject Inactive(string name, Transform parent, params System.Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (parent) go.transform.SetParent(parent, false);
            foreach (var c in components) go.AddComponent(c);
            return go;
        }

        public static GameObject Panel(string name, Transform parent) => Make(name, parent, typeof(RectTransform));

        public static Text Text(string name, Transform parent, string text)
        {
            var t = Make(name, parent, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.text = text;
            return t;
        }

        public static GameObject Button(string name, Transform parent, UnityAction onClick)
        {
            var go = Make(name, parent, typeof(RectTransform), typeof(Image), typeof(Button));
            if (onClick != null) go.GetComponent<Button>().onClick.AddListener(onClick);
            return go;
        }

        public static InputField Input(string name, Transform parent, UnityAction<string> onEnd)
        {
            var f = Make(name, parent, typeof(RectTransform), typeof(InputField)).GetComponent<InputField>();
            f.onEndEdit.AddListener(onEnd);
            return f;
        }

        public static Dropdown Dropdown(string name, Transform parent, params string[] options)
        {
            var d = Make(name, parent, typeof(RectTransform), typeof(Image), typeof(Dropdown)).GetComponent<Dropdown>();
            d.targetGraphic = d.GetComponent<Image>();
            d.AddOptions(new System.Collections.Generic.List<string>(options));
            return d;
        }

        public static GameObject Prefab(string name, Transform parent, params System.Type[] components)
        {
            var go = EngineHost.NewPrefab(name, components);
            if (parent) go.transform.SetParent(parent, false);
            return go;
        }

        // A map prefab: its rules (MapData; ExpeditionMapData for the expedition: spawn regions of the world, and a fort's
        // spawn in the home isle's cell, 50 m east of the ship spawn: the captain's ship comes 50 m west of the fort and 25 m up).
        public static GameObject Map(string name, int teams, int ships, bool expedition)
        {
            var go = Prefab(name, null, expedition ? typeof(ExpeditionMapData) : typeof(MapData));
            var md = go.GetComponent<MapData>();
            md.teams = teams; md.maxShipsPerTeam = ships; md.ffa = expedition; md.lockLastTeam = expedition;
            md.captainInProgress = expedition; md.allowWaterCraft = true; md.allowLandships = true;
            md.allowSiege = expedition; md.allowForts = expedition; md.allowEdgeExtraction = expedition;
            md.maxGlobalMass = 400000; md.metersAcross = 4096;
            if (expedition) ((ExpeditionMapData)md).fortSpawnLocations.Add(new ExpeditionMapData.ShipSpawnLocation { subLocation = new Vector3(50, 120, 0), safeForAir = true });
            return go;
        }

        // The host's server settings, as the game keeps them (ServerSettings.txt, read by ServerBrowser and DMTeamManager).
        public static void ServerSettings()
        {
            string path = Application.persistentDataPath + "/ServerSettings.txt";
            if (File.Exists(path)) return;
            var si = new ServerInfo { name = "New Airmen Server", pvp = true, maxMass = 200000, maxPartCount = 2048 };
            File.WriteAllText(path, JsonUtility.ToJson(si, true));
        }

        // The server browser (ServerBrowserUI): this server's name, mode and public toggle, launch, and the Steam list
        // of servers, one row (ServerJoinButton, its button joins) per listed server under the filler line.
        public static void ServerBrowserPanel(DMManager dm, Transform parent)
        {
            var panel = Inactive("ServerBrowser", parent, typeof(RectTransform));
            var ui = panel.AddComponent<ServerBrowserUI>();
            ui.contentContainer = Panel("Servers", panel.transform).GetComponent<RectTransform>();
            var row = Prefab("ServerRow", null, typeof(RectTransform), typeof(Image), typeof(Button), typeof(ServerJoinButton));
            row.GetComponent<RectTransform>().sizeDelta = new Vector2(400, 30);
            var sjb = row.GetComponent<ServerJoinButton>();
            UnityEditor.Events.UnityEventTools.AddPersistentListener(row.GetComponent<Button>().onClick, sjb.joinServer);
            sjb.serverName = Prefab("Name", row.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            sjb.matchTimeDisplay = Prefab("Time", row.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            sjb.playerCountDisplay = Prefab("Players", row.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            ui.joinButtonProto = row;
            Set(ui, "fillerText", Text("NoServers", ui.contentContainer, "No servers found"));
            Set(ui, "serverNameField", Input("ServerName", panel.transform, ui.SetServerName));
            var mode = Dropdown("ServerMode", panel.transform, "Expedition", "Battlefield");
            mode.onValueChanged.AddListener(ui.UpdateServerGameMode);
            Set(ui, "gameModeSelector", mode);
            var publicHost = Make("PublicHost", panel.transform, typeof(RectTransform), typeof(Toggle)).GetComponent<Toggle>();
            publicHost.isOn = true;
            publicHost.onValueChanged.AddListener(ui.TogglePublicHost);
            Set(ui, "publicHostToggle", publicHost);
            Button("Launch", panel.transform, ui.LaunchServer);
            Button("Refresh", panel.transform, ui.GetSteamLobbyList);
            dm.serverBrowserUI = ui;
            panel.SetActive(true);
        }

        // Choosing a saved ship (or, in fort mode, a fort) for the captain slot: the SelectShip page's tile selector,
        // opened from the captain page; a tile shows its cost, Select hands it to DMTeamManager's verification.
        public static void ShipSelect(DMTeamManager dmtm, GameObject[] pages)
        {
            var ts = HangarScene.TileSelectorPanel("SavedShips", pages[3].transform, HangarScene.ShipTile(), null, null, TileSelector.MenuRole.selecting);
            Set(ts, "resouceCostText", Text("Cost", ts.transform, ""));
            Set(ts, "resourceStockpileText", Text("Stockpile", ts.transform, ""));
            Set(ts, "resourceNameText", Text("Resources", ts.transform, ""));
            Set(ts, "selectShipText", Text("Text", Button("Select", ts.transform, ts.SwapToSelectedShip).transform, "Select Ship"));
            ts.GetComponentInChildren<InputField>(true).onEndEdit.AddListener(ts.SearchFor);
            Set(dmtm, "tileSelector", ts);
            Button("SavedShip", pages[2].transform, () => dmtm.EMShowMenu(3));
        }

        public static BackgroundManager ShipPreview()
        {
            var go = Inactive("ShipPreview", null, typeof(BackgroundManager));
            var bm = go.GetComponent<BackgroundManager>();
            var anchor = Make("CamAnchor", go.transform);
            var pitch = Make("Pitch", anchor.transform);
            var cam = Make("PreviewCamera", pitch.transform);
            bm.shipLocation = Make("ShipLocation", go.transform).transform;
            bm.spinSpeed = 10;
            Set(bm, "camAnchor", anchor.transform);
            Set(bm, "pitchController", pitch.transform);
            Set(bm, "camTran", cam.transform);
            Set(bm, "minZoom", 20f);
            Set(bm, "maxZoom", 80f);
            go.SetActive(true);
            return bm;
        }

        public static void NetworkManager()
        {
            var go = Inactive("NetworkManager", null, typeof(lobbyOverrides));
            go.tag = "network";
            var lo = go.GetComponent<lobbyOverrides>();
            lo.lobbyScene = "multiplayerLobby";
            lo.playScene = "deathmatch";
            lo.maxPlayers = 16;
            lo.maxConnections = 64;
            lo.lobbyPlayerPrefab = LobbyPlayerPrefab().GetComponent<UnityEngine.Networking.NetworkLobbyPlayer>();
            lo.gamePlayerPrefab = GamePlayerPrefab();
            lo.spawnPrefabs.Add(ShipPrefab());
            lo.spawnPrefabs.Add(ArmedCharge());
            go.SetActive(true);
        }

        // The player in the lobby (lobbyPlayerManager) with its name tag block and crew row prefabs.
        static GameObject LobbyPlayerPrefab()
        {
            var pb = Prefab("PlayerBlock", null, typeof(RectTransform), typeof(Image), typeof(PlayerBlock)).GetComponent<PlayerBlock>();
            pb.rt = pb.GetComponent<RectTransform>();
            pb.nameTagBackground = pb.GetComponent<Image>();
            pb.nameTag = Prefab("Name", pb.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            pb.isYouFlag = Prefab("Flag", pb.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>();

            var cb = Prefab("CrewMember", null, typeof(RectTransform), typeof(CrewMemberBlock)).GetComponent<CrewMemberBlock>();
            cb.nameText = Prefab("Name", cb.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            cb.roleText = Prefab("Role", cb.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            cb.kickButtonButton = Prefab("Kick", cb.transform, typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Button>();

            var lp = Prefab("LobbyPlayer", null, typeof(UnityEngine.Networking.NetworkIdentity), typeof(UnityEngine.Networking.NetworkLobbyPlayer), typeof(lobbyPlayerManager));
            lp.tag = "Player";
            var lpm = lp.GetComponent<lobbyPlayerManager>();
            lpm.pb = pb;
            Set(lpm, "crewBlockPrefab", cb.gameObject);
            Set(lpm, "defaultShips", new[] { ShipText(ExampleShip()) });
            return lp;
        }

        // AI crews: the host adds an AI captain to a team from the roster's popup (PopupMenu.AddAI, team 0); its prefab
        // (DMTeamManager.AIPlayer, tagged "ai") is a lobby player without a connection (lobbyPlayerManager off) with an
        // AILobbyPlayer whose ship comes from the GMData prefab's aiShips (saves of ships of the palette's parts).
        public static void AICrews(DMTeamManager dmtm, GameObject roles)
        {
            var player = ((lobbyOverrides)UnityEngine.Networking.NetworkManager.singleton).lobbyPlayerPrefab.GetComponent<lobbyPlayerManager>();
            var ai = Prefab("AIPlayer", null, typeof(UnityEngine.Networking.NetworkIdentity), typeof(lobbyPlayerManager), typeof(AILobbyPlayer));
            ai.tag = "ai";
            var lpm = ai.GetComponent<lobbyPlayerManager>();
            lpm.enabled = false;
            lpm.pb = player.pb;
            Set(lpm, "crewBlockPrefab", typeof(lobbyPlayerManager).GetField("crewBlockPrefab", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player));
            var ap = ai.GetComponent<AILobbyPlayer>();
            ap.pb = player.pb;
            ap.gmdPrefab = Prefab("GMData", null, typeof(GMData)).GetComponent<GMData>();
            ap.gmdPrefab.aiShips = new[] { ShipText(ExampleShip()) };
            dmtm.AIPlayer = ai;
            var menu = Panel("AIMenu", roles.transform).AddComponent<PopupMenu>();
            Button("AddAI", menu.transform, menu.AddAI);
        }

        // The game's example ship (lobbyPlayerManager.defaultShips): a save as the garage writes it.
        static SaveData3 ExampleShip()
        {
            // A deck of three hull blocks; the respawn chamber at one end faces the helm (on a riser, at eye height) at the other end:
            // the crewman steps out between them, looking at the helm;
            // engine, propeller, a cannon over the propeller (weapon group 1, firing aft) and two balloons above the chamber.
            var parts = new (int id, byte x, byte y, byte z)[] { (Parts.Hull, 24, 0, 24), (Parts.Hull, 23, 0, 24), (Parts.Hull, 22, 0, 24),
                (Parts.Hull, 22, 1, 24), (Parts.RespawnPod, 24, 1, 24), (Parts.Helm, 22, 2, 24), (Parts.Engine, 24, 0, 25), (Parts.Propeller, 24, 0, 23),
                (Parts.Cannon, 24, 1, 23), (Parts.Balloon, 24, 2, 24), (Parts.Balloon, 24, 2, 25) };
            return Save(parts);
        }

        // A ship save of parts at hangar grid positions, unturned; its cannons in weapon group 1.
        internal static SaveData3 Save(params (int id, byte x, byte y, byte z)[] parts) => new SaveData3 { version = 1, objID = parts.Select(p => p.id).ToArray(),
                rot = new byte[parts.Length], posx = parts.Select(p => p.x).ToArray(), posy = parts.Select(p => p.y).ToArray(), posz = parts.Select(p => p.z).ToArray(),
                savedWeaponGroups = parts.Select(p => (sbyte)(p.id == Parts.Cannon ? 0 : -1)).ToArray() };

        internal static TextAsset ShipText(SaveData3 save)
        {
            var ms = new MemoryStream();
#pragma warning disable SYSLIB0011
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(ms, save);
#pragma warning restore SYSLIB0011
            var t = new TextAsset();
            typeof(TextAsset).GetField("data", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, ms.ToArray());
            return t;
        }
    }
}
