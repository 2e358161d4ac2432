using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Challenge = QuestManager.Challenge;

// Meta progress: research spends the stockpile and unlocks parts, challenges unlock parts, and both are saved under
// persistentDataPath/progress (QuestManager and the research panel wired as the hangar scene has them).
// Crew orders: the HUD's orders menu reaches the captain's ship and its AI gunners (wired as the world scene has them).
public class ProgressAndOrdersTests : EngineTest
{
    const Challenge gate = Challenge.rsMagneticWp;
    static readonly int wood = CargoParcel.CargoItem.wood.CargoToIndex();

    static GameObject UI(string name, Transform parent, params Type[] types)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }
    static Text Label(string name, Transform parent) => UI(name, parent, typeof(Text)).GetComponent<Text>();

    // UniversalInput with the left mouse button bound (research is a held click).
    static void InputObject()
    {
        var asset = new InputActionAsset();
        var map = asset.AddActionMap("Player");
        foreach (UniversalControl c in Enum.GetValues(typeof(UniversalControl)))
        {
            var a = map.AddAction(c.ToString());
            if (c == UniversalControl.leftClick) a.Bind(KeyCode.Mouse0);
        }
        var go = new GameObject("UniversalInput");
        go.SetActive(false);
        go.AddComponent<PlayerInput>().actions = asset;
        Set(go.AddComponent<UniversalInput>(), "pi", go.GetComponent<PlayerInput>());
        go.SetActive(true);
    }

    static GameObject Part(int id, string name, Challenge unlocksWith)
    {
        var go = EngineHost.NewPrefab(name, typeof(cubeProps));
        var cp = go.GetComponent<cubeProps>();
        cp.objID = id; cp.cubeName = name; cp.unlocksWithChallenge = unlocksWith;
        return go;
    }

    [Serializable] class ChallengeFile { public QuestManager.ChallengeData[] data; }

    // A run of the game: the hangar's part list, palette and stockpile readout, and QuestManager (which loads the saved progress).
    (QuestManager qm, cubeDepot depot, Text stockpile) Start()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        InputObject();
        var parts = new[] { Part(0, "Plank", Challenge.none), Part(1, "Magnet Cannon", gate) };
        var bpfGo = new GameObject("BuildPrefabs");
        bpfGo.SetActive(false);
        bpfGo.AddComponent<buildPrefabs>().prefabs = parts;
        bpfGo.SetActive(true);

        var hangar = new GameObject("Hangar");
        hangar.SetActive(false);
        var fc = hangar.AddComponent<focus>();
        fc.bpfPrefab = bpfGo;
        fc.HUD = new GameObject("HUD");
        var g = hangar.AddComponent<garage>();
        g.fc = fc;
        foreach (string size in new[] { "light", "medium", "heavy" })
            foreach (string bar in new[] { "Lift", "Mass", "Fp", "NextFp" })
                Set(g, size + "Meter" + bar, UI(size + bar, hangar.transform).GetComponent<RectTransform>());
        var stockpile = Label("Stockpile", hangar.transform);
        Set(g, "playerStockpileText", stockpile);
        fc.enabled = g.enabled = false; // their Awake only: garageObj and the part list
        var button = EngineHost.NewPrefab("PartButton", typeof(RectTransform), typeof(Button), typeof(TextMeshProUGUI), typeof(UICustomButton));
        var ucb = button.GetComponent<UICustomButton>();
        ucb.button = button.GetComponent<Button>(); ucb.text1 = button.GetComponent<TextMeshProUGUI>();
        var depot = UI("PartPalette", hangar.transform, typeof(cubeDepot)).GetComponent<cubeDepot>();
        Set(depot, "buttonPrefab", button);
        Set(depot, "buttonParent", UI("Buttons", depot.transform).transform);
        g.cd = depot;
        hangar.SetActive(true);

        // QuestManager on its canvas (HangarScene.Build): challenge names and goals from its data file, quests, menus.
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
        var datum = Enum.GetNames(typeof(Challenge)).Select(n => new QuestManager.ChallengeData { name = n, shortName = n, description = n, goal = n == "none" ? 0 : 1 }).ToArray();
        datum[(int)gate].name = "Magnetic Weapons";
        var quests = Enumerable.Range(0, 16).Select(i => new QuestManager.Quest
        {
            questName = "Quest " + i, questDescription = "", completionChallenge = Challenge.unachievable, completionReward = new cubeProps.PartCost(),
            questStages = new[] { new QuestManager.QuestStage { questChallenge = (Challenge)(i + 1), requiresChallenges = new Challenge[0] } },
            menuHeader = Label("Quest" + i, menus[6].transform).transform,
        }).ToArray();
        var dummy = UI("PlayerDummy", qt, typeof(PlayerDummy)).GetComponent<PlayerDummy>();
        dummy.tools = new[] { UI("Body", dummy.transform) }; dummy.bump = new[] { 0f }; dummy.origin = dummy;
        var dailies = new[] { (Challenge)2, (Challenge)3 };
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
        EngineHost.RunFrame();
        return (qm, depot, stockpile);
    }

    static string[] Palette(cubeDepot depot)
    {
        EngineHost.RunFrame();
        return depot.GetComponentsInChildren<UICustomButton>().Select(b => b.text1.text).ToArray();
    }

    // A new run on the same data folder.
    static void Restart() => EngineHost.Reset();

    // The research panel (ResearchManager) with one node researching `gate` for 2 parcels of wood.
    static (ResearchManager rm, ResearchItem node, Text status) ResearchPanel(QuestManager qm)
    {
        var panel = qm.researchMenu;
        var rm = panel.AddComponent<ResearchManager>();
        var page = UI("Page1", panel.transform);
        ResearchCost Cost(string n)
        {
            var rc = UI(n, panel.transform, typeof(ResearchCost)).GetComponent<ResearchCost>();
            rc.resourceText = Label("Resource", rc.transform); rc.resourceProgress = Label("Progress", rc.transform);
            rc.progressBar = UI("Bar", rc.transform).GetComponent<RectTransform>();
            return rc;
        }
        var status = Label("Status", panel.transform);
        foreach (var (f, v) in new (string, object)[] {
            ("researchTutorialPopup", UI("Tutorial", panel.transform)), ("pages", new[] { page }), ("researchPanel", page.GetComponent<RectTransform>()),
            ("researchNameText", Label("Name", panel.transform)), ("researchDescriptionText", Label("Description", panel.transform)),
            ("researchUnlocksText", Label("Unlocks", panel.transform)), ("researchButtonText", status),
            ("researchProgressBar", UI("Progress", panel.transform).GetComponent<RectTransform>()),
            ("costDisplays", new[] { Cost("Cost0"), Cost("Cost1") }), ("shortcutProgress", Cost("Shortcut")) })
            Set(rm, f, v);
        var node = UI("MagneticWeapons", page.transform, typeof(Image)).AddComponent<ResearchItem>();
        node.researchName = "Magnetic Weapons";
        node.challengeCompletes = gate;
        node.researchCost = new[] { new cubeProps.ResourceCost(CargoParcel.CargoItem.wood, 2) };
        foreach (var (f, v) in new (string, object)[] { ("rm", rm), ("challengesRequiredToAttempt", new Challenge[0]),
            ("researchStatusRing", UI("Ring", node.transform, typeof(Image)).GetComponent<Image>()), ("researchIcon", node.GetComponent<Image>()) })
            Set(node, f, v);
        return (rm, node, status);
    }

    // Click the node and hold the mouse button for `seconds`.
    static void HoldResearch(ResearchItem node, float seconds)
    {
        UnityEngine.Input.SetKey(KeyCode.Mouse0, true);
        UIHost.Click(node.gameObject);
        EngineHost.RunFrames((int)(seconds * 60));
        UnityEngine.Input.SetKey(KeyCode.Mouse0, false);
        EngineHost.RunFrame();
    }

    [Fact]
    public void ResearchHeldTwoSecondsSpendsTheStockpileUnlocksThePartAndIsSaved()
    {
        var (qm, depot, stockpile) = Start();
        qm.resourceStockpile.resources[wood] = 100;
        var (rm, node, status) = ResearchPanel(qm);
        qm.ToggleResearchMenu(true);
        EngineHost.RunFrame();
        Assert.Equal(new[] { "Plank" }, Palette(depot));

        HoldResearch(node, 1f); // let go early: nothing happens
        Assert.Equal("Ready to Research", status.text);
        Assert.False(qm.IsChallengeComplete(gate));
        HoldResearch(node, 2.2f);
        Assert.True(qm.IsChallengeComplete(gate));
        Assert.Equal(100 - 2 * 30, qm.resourceStockpile.resources[wood]); // a wood parcel is 30 wood
        Assert.Equal(new[] { "Plank", "Magnet Cannon" }, Palette(depot));
        Assert.Equal("40", stockpile.text.Split('\n')[wood]);
        HoldResearch(node, 2.2f); // clicking again shows it done and spends nothing more
        Assert.Equal("Research Complete", status.text);
        Assert.Equal(40, qm.resourceStockpile.resources[wood]);
        Assert.Equal("Magnet Cannon", rm.transform.Find("Unlocks").GetComponent<Text>().text);

        Restart();
        (qm, depot, _) = Start();
        Assert.True(qm.IsChallengeComplete(gate));
        Assert.Equal(40, qm.resourceStockpile.resources[wood]);
        Assert.Equal(new[] { "Plank", "Magnet Cannon" }, Palette(depot));
    }

    [Fact]
    public void ResearchIsRefusedWhenTheStockpileIsShort()
    {
        var (qm, depot, _) = Start();
        qm.resourceStockpile.resources[wood] = 59;
        var (_, node, status) = ResearchPanel(qm);
        qm.ToggleResearchMenu(true);
        EngineHost.RunFrame();
        HoldResearch(node, 3f);
        Assert.Equal("Insufficient Resources", status.text);
        Assert.False(qm.IsChallengeComplete(gate));
        Assert.Equal(59, qm.resourceStockpile.resources[wood]);
        Assert.Equal(new[] { "Plank" }, Palette(depot));
    }

    [Fact]
    public void ChallengeCompletedInPlayUnlocksItsPartsAndIsSavedAtQuit()
    {
        var (qm, depot, _) = Start();
        qm.challengeDatum[(int)gate].notifyOfProgress = true;
        var popups = new List<string>();
        NotificationCenter.createNotification = (n, _) => popups.Add(n.text);
        var gm = new GameObject("GMData").AddComponent<GMData>(); // sandbox: challenges stand still
        qm.AdvanceChallenge(gate);
        Assert.False(qm.IsChallengeComplete(gate));
        gm.GameMode = GameModesData.GameModes.expedition;
        qm.AdvanceChallenge(gate);
        Assert.True(qm.IsChallengeComplete(gate));
        Assert.Equal(new[] { "Completed: Magnetic Weapons" }, popups);
        NotificationCenter.createNotification = null;

        Application.Quit();
        Restart();
        (qm, depot, _) = Start(); // back in the hangar: the palette offers the part
        Assert.True(qm.IsChallengeComplete(gate));
        Assert.Equal(new[] { "Plank", "Magnet Cannon" }, Palette(depot));
    }

    // ---- crew orders: the HUD's orders menu → playerHP → the ship the player last piloted → its AI turrets ----

    // The chat window: one line, showing the newest message (MatchAndContractTests).
    static TextMeshProUGUI Chat()
    {
        var go = new GameObject("Chat");
        go.SetActive(false);
        var chat = go.AddComponent<ChatManager>();
        chat.chatContainer = UI("container", go.transform);
        var line = UI("line", chat.chatContainer.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        chat.chatRects = new[] { (RectTransform)line.transform };
        chat.chatMessages = new[] { line };
        go.SetActive(true);
        return line;
    }

    // The world's HUD (WorldScene): the menus it switches between, the crew-orders menu, the quest popup, the tool slots.
    static UI_HUDManager Hud()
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
        foreach (var (f, v) in new (string, object)[] {
            ("reconnectOverlay", UI("Reconnect", t)), ("crewOrdersMenu", orders), ("targettingToolTipText", Label("Tooltip", orders.transform)),
            ("firepowerStatusText", Label("Firepower", orders.transform)), ("compassMarks", UI("Compass", t).transform),
            ("compassMarksWrapped", UI("CompassWrapped", t).transform), ("questNameText", Label("QuestName", t)),
            ("questRewardText", Label("QuestReward", t)), ("rewardSubtextText", Label("QuestSubtext", t)),
            ("slotImages", Enumerable.Range(0, 3).Select(i => UI("Slot" + i, t, typeof(Image)).GetComponent<Image>()).ToArray()),
            ("toolImages", Enumerable.Range(0, 3).Select(i => UI("Icon" + i, t, typeof(RawImage)).GetComponent<RawImage>()).ToArray()) })
            Set(hm, f, v);
        t.Find("Reconnect").gameObject.SetActive(false);
        hud.SetActive(true);
        return hm;
    }

    // A host with the local player (ShipPhysicsAndDamageTests) who last piloted an airship spawned by the server.
    static shipManager CaptainsShip()
    {
        var gm = new GameObject("GameManager").AddComponent<GMData>();
        gm.waterBase = new GameObject("water").AddComponent<UnityStandardAssets.Water.WaterBase>();
        new GameObject("NetworkManager").AddComponent<UnityEngine.Networking.NetworkManager>().StartHost();
        var cells = EngineHost.NewPrefab("CellManager", typeof(CellManager)).GetComponent<CellManager>();
        cells.mapSize = 0; // open sea
        cells.cellSize = 1000;
        UnityEngine.Object.Instantiate(cells);
        var player = new GameObject("localPC");
        player.SetActive(false);
        var pc = playercontrol.localPC = player.AddComponent<playercontrol>();
        pc.hpModule = player.AddComponent<playerHP>();
        pc.cam = UI("cam", player.transform);
        pc.camCon = pc.cam.AddComponent<cameraControl>();
        pc.camCon.cam = pc.cam.AddComponent<Camera>();
        pc.cmds = new GameObject("player commands").AddComponent<commands>();
        UnityEngine.Networking.NetworkServer.Spawn(pc.cmds.gameObject);
        EngineHost.RunFrame(); // commands.cmds set
        var ship = Ship(1);
        pc.hpModule.lastPilotedShip = ship;
        return ship;
    }

    // The airship prefab as the server spawns it, on a team.
    static shipManager Ship(int team)
    {
        var prefab = EngineHost.NewPrefab("airship", typeof(Rigidbody), typeof(shipProps), typeof(shipManager));
        var sm = prefab.GetComponent<shipManager>();
        sm.rb = prefab.GetComponent<Rigidbody>();
        sm.sProps = prefab.GetComponent<shipProps>();
        sm.sProps.blip = UI("blip", prefab.transform);
        var blip = sm.sProps.blip.transform;
        sm.sProps.blipRenderer = UI("core", blip, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        sm.sProps.allyRend = UI("ally", blip, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        sm.sProps.skullRend = UI("skull", blip, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        Set(sm, "bountyAmountText", UI("bounty", blip, typeof(TextMeshPro)).GetComponent<TextMeshPro>());
        sm.propSpin = UI("propSpin", prefab.transform, typeof(AudioSource)).GetComponent<AudioSource>();
        sm.tireLoop = UI("tireLoop", prefab.transform, typeof(AudioSource)).GetComponent<AudioSource>();
        var mat = new Material((Shader)null) { mainTexture = new Texture2D(1, 1) };
        mat.SetTexture("_SpecularTex", new Texture2D(1, 1));
        sm.partMaterials = Enumerable.Repeat(mat, 11).ToArray();
        sm.universalPartMaterial = mat;
        Set(sm, "mapMarkerPrefab", EngineHost.NewPrefab("mapMarker", typeof(SpriteRenderer)));
        var ship = UnityEngine.Object.Instantiate(prefab).GetComponent<shipManager>();
        UnityEngine.Networking.NetworkServer.Spawn(ship.gameObject);
        ship.team = ship.spawnedOnTeam = team;
        return ship;
    }

    // The orders menu as the helm opens it (controlStation: crewOrders key down shows it, key up issues the picked order).
    static void Order(UI_HUDManager hm, shipManager ship, shipManager.CrewOrders order)
    {
        hm.ShowOrdersMenu(ship);
        hm.SetCrewOrders((int)order);
        hm.IssueOrders();
        EngineHost.RunFrame();
    }

    [Fact]
    public void CrewOrderFromTheHudReachesTheShipAfterItsCooldown()
    {
        var hm = Hud(); var chat = Chat();
        var ship = CaptainsShip();
        EngineHost.RunFrames(2);
        Order(hm, ship, shipManager.CrewOrders.targetBalloons);
        Assert.Equal(shipManager.CrewOrders.targetBalloons, ship.crewOrders);
        Assert.Equal("Crew Orders", hm.transform.Find("QuestName").GetComponent<Text>().text);
        Assert.Equal("Target Balloons", hm.transform.Find("QuestReward").GetComponent<Text>().text);

        EngineHost.RunFrames(60);
        Order(hm, ship, shipManager.CrewOrders.targetEngines);
        Assert.Equal("You cannot issue another order for 5.0 seconds.", chat.text);
        Assert.Equal(shipManager.CrewOrders.targetBalloons, ship.crewOrders);
        EngineHost.RunFrames(5 * 60);
        Order(hm, ship, shipManager.CrewOrders.targetBalloons);
        Assert.Equal("Order already set.", chat.text);
        Order(hm, ship, shipManager.CrewOrders.targetEngines);
        Assert.Equal(shipManager.CrewOrders.targetEngines, ship.crewOrders);
        Assert.Equal("Target Engines", hm.transform.Find("QuestReward").GetComponent<Text>().text);
    }

    [Fact]
    public void TargetingChosenInTheOrdersMenuDecidesWhichShipsTheGunnersMayEngage()
    {
        var hm = Hud(); var chat = Chat();
        var ship = CaptainsShip();
        var enemy = Ship(2);
        var teams = GMData.GMDataScript.teamData;
        teams[1].pvp = teams[2].pvp = true;
        EngineHost.RunFrame();
        Assert.False(ship.VerifyTarget(enemy)); // defensive (the default): only ships that attacked this crew
        teams[1].attackedByTeams[2] = true;
        Assert.True(ship.VerifyTarget(enemy));
        teams[1].attackedByTeams[2] = false;

        hm.ShowOrdersMenu(ship);
        hm.SetTargettingAggression((int)shipManager.TargetingAggression.aggressive);
        Assert.Equal("Only target unallied ships", hm.transform.Find("Menu2/CrewOrders/Tooltip").GetComponent<Text>().text);
        hm.IssueOrders();
        Assert.True(ship.VerifyTarget(enemy));
        hm.ShowOrdersMenu(ship);
        hm.SetTargettingAggression((int)shipManager.TargetingAggression.aggressive);
        hm.IssueOrders();
        Assert.Equal("Order already set.", chat.text);
        GMData.GMDataScript.teamData[1].AddAlly(2); // allies are never targets
        Assert.False(ship.VerifyTarget(enemy));
    }

    // A part as AirshipGenerator adds it (ShipPhysicsAndDamageTests): collider, shipPart, the part's class linked to its shipPart.
    static T AddPart<T>(shipManager ship, ushort partNum, Vector3 at, Action<GameObject> prefabSetup = null) where T : Component
    {
        var prefab = EngineHost.NewPrefab(typeof(T).Name, typeof(BoxCollider), typeof(shipPart), typeof(T));
        prefab.layer = 11;
        var sp = prefab.GetComponent<shipPart>();
        sp.props = new partProps { maxHp = 100, neighbors = new int[0] };
        foreach (var f in typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            if (f.FieldType == typeof(shipPart)) f.SetValue(prefab.GetComponent<T>(), sp);
        prefabSetup?.Invoke(prefab);
        var go = UnityEngine.Object.Instantiate(prefab, ship.transform);
        go.transform.localPosition = at;
        sp = go.GetComponent<shipPart>();
        sp.partNum = partNum; sp.sm = ship; sp.groupNum = -1;
        ship.sProps.parts[partNum] = sp;
        sp.syncProps(ship);
        sp.initialize.Invoke();
        return go.GetComponent<T>();
    }

    // An auto-turret whose AI gunner (turretAI, a child of the turret) fires a cannon; only its aim is looked at here.
    static turret AutoTurret(shipManager ship)
    {
        return AddPart<turret>(ship, 0, Vector3.zero, prefab =>
        {
            var t = prefab.GetComponent<turret>();
            t.enabled = false; // its own gunner-seat work is another job
            Set(t, "showPlayerModel", false);
            t.AIRange = 200; t.hAngleMax = 180; t.AIFireMode = 1; // aim only
            var cannon = EngineHost.NewPrefab("cannon");
            cannon.SetActive(false);
            cannon.transform.SetParent(prefab.transform, false);
            t.g1 = cannon.AddComponent<fixedCannon>();
            t.g1.projSpawnPosition = cannon.transform;
            t.g1.pArray = new projectile[0];
            t.ring = cannon;
            var ai = EngineHost.NewPrefab("AI", typeof(turretAI));
            ai.transform.SetParent(prefab.transform, false);
            Set(ai.GetComponent<turretAI>(), "maxHeatCurve", new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1)));
        });
    }

    [Fact]
    public void AiGunnerAimsAtThePartTheCrewOrderNames()
    {
        var ship = CaptainsShip();
        ship.sProps.parts = new shipPart[1];
        var turret = AutoTurret(ship);
        var enemy = Ship(2);
        ship.transform.position = new Vector3(0, 100, 0);
        enemy.transform.position = new Vector3(0, 100, 40);
        ship.rb.isKinematic = enemy.rb.isKinematic = true; // holding still: only the aim moves
        enemy.sProps.parts = new shipPart[2];
        var balloon = AddPart<balloon>(enemy, 0, new Vector3(0, 10, 0));
        var hull = AddPart<Transform>(enemy, 1, new Vector3(0, -10, 0)).GetComponent<shipPart>();
        hull.hp = 50; // free fire without weapons or engines in sight: the most damaged part
        ship.partCount = 1; enemy.partCount = 2;
        ship.MarkDone(); enemy.MarkDone();
        var gm = GMData.GMDataScript;
        gm.teamData[1].pvp = gm.teamData[2].pvp = true;
        gm.matchStarted = true;
        var captain = playercontrol.localPC.hpModule;
        captain.SetTargettingAggression((int)shipManager.TargetingAggression.aggressive);
        float Aim() => (turret.desiredRot * Vector3.forward).y; // > 0 up at the balloon, < 0 down at the hull

        EngineHost.RunFrames(6 * 60);
        Assert.True(Aim() < -0.1f, "aim " + Aim());
        captain.SetOrders((int)shipManager.CrewOrders.targetBalloons);
        EngineHost.RunFrames(5 * 60);
        Assert.True(Aim() > 0.1f, "aim " + Aim());
    }
}

