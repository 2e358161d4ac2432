// Scene "build" (scene 0): the hangar. The game's own components wired as the scene file does, with only the
// references they read; every root is built inactive and then switched on, so Awake sees its fields set.
// Controls (UniversalInput's actions, bound to keys): W/A/S/D move, Space/LeftControl up/down, arrow keys look,
// Mouse0 place part, Mouse1 delete, Mouse2 pick part, R next face, Q rotate, Tab parts menu, Z/X undo/redo,
// Home/End mouse wheel, 1-4 weapon groups, I/K/J/L + PageUp/PageDown shift the ship; in the world Y team chat,
// U next chat channel (chat open), V spectate, H crew orders (held, at the helm), O objectives.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

static partial class Scenes
{
    static void Hangar() => HangarScene.Build();
}

static class HangarScene
{
    static readonly List<GameObject> roots = new List<GameObject>();

    public static void Build()
    {
        roots.Clear();
        if (!SteamManager.SafeInstance) Root("SteamManager", typeof(SteamManager));
        if (!UnityEngine.Object.FindObjectOfType<UniversalInput>()) UnityEngine.Object.DontDestroyOnLoad(InputObject());
        Parts.NewBuildPrefabs();
        Root("EventSystem", typeof(EventSystem));

        // The build volume: a 49x49x49 grid over the floor; the floor's root is the garage (a valid first face).
        var garageGo = Root("Garage");
        var floor = Child("Floor", garageGo.transform, typeof(BoxCollider));
        floor.GetComponent<BoxCollider>().center = new Vector3(24, -1, 24);
        floor.GetComponent<BoxCollider>().size = new Vector3(49, 1, 49);
        var g = garageGo.AddComponent<garage>();
        var mbm = garageGo.AddComponent<MultiBuildManager>();

        // The builder: a free-flying player whose camera carries focus (gaze, ghost, placing) and the wand.
        var player = Root("Player");
        player.transform.position = new Vector3(24, 8, 21.5f); // looking down (85 degrees, the camera's limit), the gaze lands in grid column (24, z 22)
        var camGo = Child("Main Camera", player.transform, typeof(Camera), typeof(AudioListener));
        camGo.tag = "MainCamera";
        var uiCam = Child("UI Camera", camGo.transform, typeof(Camera));
        var cam = camGo.AddComponent<camera>();
        var fc = camGo.AddComponent<focus>();
        var pc = player.AddComponent<playercontroller>();
        var wandGo = Child("Wand", camGo.transform, typeof(Animation));
        wandGo.transform.localPosition = new Vector3(0.5f, -0.4f, 1f);
        var wand = wandGo.AddComponent<currentCube>();
        var ghost = Root("GhostCube", typeof(Rigidbody));
        ghost.GetComponent<Rigidbody>().isKinematic = true;
        var gc = ghost.AddComponent<ghostcube>();
        var ghostM = EngineHost.NewPrefab("GhostCubeM", typeof(Rigidbody), typeof(ghostcubeM));
        ghostM.GetComponent<Rigidbody>().isKinematic = true;

        // UI
        var canvas = Root("Canvas", typeof(RectTransform), typeof(Canvas));
        var m = canvas.AddComponent<menu>();
        var ct = canvas.transform;

        var splash = MkPanel("Splash", ct);
        MkText("Title", splash, "AIRMEN - Hangar");
        MkButton("Build", splash, "Build", () => m.SetMenuMode((int)menu.MenuMode.building));
        MkButton("Multiplayer", splash, "Multiplayer", () => m.EnterServerBrowser(false));
        MkButton("Research", splash, "Research", () => m.SetMenuMode((int)menu.MenuMode.research));
        MkButton("Settings", splash, "Settings", () => m.SetMenuMode((int)menu.MenuMode.settings));
        var welcome = MkText("Welcome", splash, "Welcome, captain. Build your airship, then take it to multiplayer.").gameObject;
        var claimable = MkText("QuestRewardReady", splash, "A quest reward is ready to claim.").gameObject;
        var sandboxDrop = UI("SandboxMap", splash, typeof(Dropdown)).GetComponent<Dropdown>();
        sandboxDrop.options.Add(new Dropdown.OptionData("Open Sky"));
        sandboxDrop.options.Add(new Dropdown.OptionData("Islands"));
        sandboxDrop.onValueChanged.AddListener(m.SetSandboxMap);
        var maps = new[] { Child("Sandbox Open Sky", garageGo.transform), Child("Sandbox Islands", garageGo.transform) };
        Sandbox(splash, g);

        // Build HUD: the garage's live analytics.
        var hud = MkPanel("BuildHUD", ct);
        Text meter(string n, object p, string label) { MkText(n + "Label", p, label); return MkText(n, p, "0"); }
        var partCountHUD = MkText("PartCount", hud, "0/700");
        var massT = UI("Mass", hud, typeof(Text)); MkText("MassLabel", hud, "Mass");
        var liftT = UI("Lift", hud, typeof(Text)); MkText("LiftLabel", hud, "Lift");
        var armorT = UI("Hitpoints", hud, typeof(Text));
        var pressure = meter("Pressure", hud, "Pressure");
        var draw = meter("Draw", hud, "Draw");
        var cpuT = UI("PressureUse", hud, typeof(Text));
        var fp = meter("Firepower", hud, "Firepower / mass");
        var rawFp = meter("RawFirepower", hud, "Firepower");
        var topSpeed = meter("TopSpeed", hud, "Top speed");
        var pursuit = meter("PursuitSpeed", hud, "Pursuit speed");
        var stability = MkText("Stability", hud, "Stable");
        var shipType = MkText("ShipType", hud, "Airship");
        var buoy = meter("Buoyancy", hud, "Buoyancy");
        var capTime = meter("CapacitorTime", hud, "Capacitor");
        var cargoMass = meter("CargoMass", hud, "Cargo mass");
        var cargoCap = meter("CargoCapacity", hud, "Cargo capacity");
        var partCountT = meter("Parts", hud, "Parts");
        var moveDraw = meter("MovementDraw", hud, "Movement draw");
        var weaponDraw = meter("WeaponDraw", hud, "Weapon draw");
        var utilDraw = meter("UtilityDraw", hud, "Utility draw");
        var groupDraws = Enumerable.Range(1, 4).Select(i => meter("Group" + i + "Draw", hud, "Group " + i)).ToArray();
        var stockpile = meter("Stockpile", hud, "Stockpile");
        var costs = meter("ResourceCosts", hud, "Resource cost");
        var parcels = meter("ParcelCosts", hud, "Parcels");
        var finalCosts = meter("FinalCosts", hud, "Final cost");
        var costHeader = MkText("CostHeader", hud, "Ship cost").gameObject;
        var costRows = Enumerable.Range(0, 15).Select(i => Row("Cost" + i, hud)).ToArray();
        foreach (var r in costRows) r.gameObject.SetActive(false);
        var partNameDisp = UI("TargetName", hud, typeof(Text));
        var partCountDisp = UI("TargetCount", hud, typeof(Text));
        var showCoM = MkText("CenterOfMassLabel", hud, "Hide Center of Mass");
        var vlg = UI("Warnings", hud, typeof(VerticalLayoutGroup)).transform;
        string[] warningTexts = {
            "Warning: not enough lift for the ship's mass", "Too much lift: at most 1.5x the mass", "Too much firepower for the ship's mass",
            "More than 700 parts", "Ship heavier than 30000", "More than 3 control stations", "Saved airship updated to the new version",
            "Movement draws more pressure than the engines make", "More than 1 light", "Research Medium/Heavy Airships to fly this mass",
            "More than 1 flag", "Ship is not in one piece" };
        var warnings = warningTexts.Select((w, i) => Warning("Warning" + i, vlg, w)).ToArray();
        GameObject fortWarn = Warning("NowBuildingFort", vlg, "Now building a fort"), needTele = Warning("NeedsTeleporter", vlg, "A fort needs a teleporter"),
            manyTele = Warning("TooManyTeleporters", vlg, "Too many teleporters"), manyVeh = Warning("TooManyVehicles", vlg, "Too many vehicles"),
            manyWheels = Warning("TooManyWheels", vlg, "Too many wheels"), nonFort = Warning("NonFortPart", vlg, "Part not allowed on forts");
        var meters = new Dictionary<string, RectTransform>();
        foreach (var cls in new[] { "light", "medium", "heavy" })
            foreach (var k in new[] { "Lift", "Mass", "Fp", "NextFp" })
                meters[cls + "Meter" + k] = UI(cls + "Meter" + k, hud).GetComponent<RectTransform>();
        foreach (var r in meters.Values) r.sizeDelta = new Vector2(10, 100);
        var compMeter = UI("ClassMeter", hud, typeof(Animator)).GetComponent<Animator>();

        // Part menus: the depot (part buttons), the selected part's stats, the clerical (save/load/...) buttons.
        var partMenus = MkPanel("PartMenus", ct);
        var partsMenu = UI("PartsMenu", partMenus, typeof(partMenuManager));
        var pmm = partsMenu.GetComponent<partMenuManager>();
        pmm.leftExtent = UI("Left", partsMenu.transform); pmm.rightExtent = UI("Right", partsMenu.transform);
        var depotGo = UI("Depot", partsMenu.transform);
        var search = UI("Search", depotGo.transform, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        var buttonParent = UI("Parts", depotGo.transform).transform;
        var foldout = UI("Foldout", depotGo.transform);
        var partButton = EngineHost.NewPrefab("PartButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UICustomButton));
        var pbText = EngineHost.NewPrefab("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        pbText.transform.SetParent(partButton.transform, false);
        var ucb = partButton.GetComponent<UICustomButton>();
        ucb.text1 = pbText.GetComponent<TextMeshProUGUI>(); ucb.button = partButton.GetComponent<Button>();
        var cd = depotGo.AddComponent<cubeDepot>();
        Parts.Set(cd, "buttonPrefab", partButton); Parts.Set(cd, "buttonParent", buttonParent);
        Parts.Set(cd, "searchBar", search); Parts.Set(cd, "foldoutMenu", foldout);

        var info = UI("PartInfo", partsMenu.transform, typeof(VerticalLayoutGroup));
        var cubeName = MkText("Name", info.transform, "");
        var stats = Enumerable.Range(0, 6).Select(i => Row("Stat" + i, info.transform)).ToArray();
        var desc = Row("Description", info.transform);
        desc.nameText.text = "Description";
        var resCosts = Enumerable.Range(0, 3).Select(i => Row("Cost" + i, info.transform)).ToArray();
        var unlocksBox = UI("Unlocks", info.transform);
        MkText("UnlocksLabel", unlocksBox.transform, "Unlocks with");
        var unlocks = MkText("UnlocksWith", unlocksBox.transform, "None");
        var guidesHeader = MkText("Guides", info.transform, "Guides").gameObject;
        var guideLink = Row("GuideLink", info.transform, typeof(Button));
        guideLink.gameObject.SetActive(false);

        var clerical = UI("Options", partMenus, typeof(optionsMenuManager));
        var omm = clerical.GetComponent<optionsMenuManager>();
        omm.leftExtent = UI("Left", clerical.transform); omm.rightExtent = UI("Right", clerical.transform);
        var ct2 = clerical.transform;
        MkText("ShipNameLabel", ct2, "Ship name");
        var nameSaver = UI("ShipName", ct2, typeof(Image), typeof(InputField));
        nameSaver.GetComponent<InputField>().onEndEdit.AddListener(g.SetSaveName);
        MkButton("Save", ct2, "Save", () => g.hardSave(true));
        MkButton("Load", ct2, "Load", g.OpenSaveBrowser);
        MkButton("Dismantle", ct2, "Dismantle", g.ButtonDismante);
        MkButton("Rotate", ct2, "Rotate Ship", g.rotateBot);
        MkButton("Undo", ct2, "Undo", g.actualUndo);
        MkButton("Redo", ct2, "Redo", g.actualRedo);
        var mirrorText = MkButton("MirrorMode", ct2, "Disable Mirror Mode", fc.togMirMode);
        MkButton("ToggleCoM", ct2, "Center of Mass", g.ToggleCoM);
        MkButton("ShipStats", ct2, "Ship Stats", () => m.SetMenuMode((int)menu.MenuMode.shipStats));
        MkButton("Multiplayer", ct2, "Multiplayer", () => m.EnterServerBrowser(false));
        MkButton("MainMenu", ct2, "Main Menu", () => m.SetMenuMode((int)menu.MenuMode.splashMenu));
        MkButton("Done", ct2, "Back to Building", fc.MenusOff);

        var options = MkPanel("Settings", ct);
        var sm = options.AddComponent<SettingsMenu>();
        var sens = MkSlider("Sensitivity", options.transform, 2, 50);
        var speed = MkSlider("MoveSpeed", options.transform, 1, 50);
        var fov = MkSlider("FieldOfView", options.transform, 40, 110);
        var tips = MkToggle("ShowTooltips", options.transform);
        var faces = MkToggle("ShowConnectionFaces", options.transform);
        var hideWarn = MkToggle("HideWarnings", options.transform);
        var invert = MkToggle("InvertLook", options.transform);
        var fovText = MkText("FieldOfViewValue", options.transform, "");
        Set(sm, ("applyDefaultsOnStartUp", true), ("sensitivitySlider", sens), ("moveSpeedSlider", speed), ("fovSlider", fov),
            ("showTooltipsToggle", tips), ("showConnectionFaces", faces), ("hideWarningsToggle", hideWarn), ("invertToggle", invert), ("fovText", fovText));
        sens.onValueChanged.AddListener(sm.AdjustSensitivity); speed.onValueChanged.AddListener(sm.AdjustSpeed); fov.onValueChanged.AddListener(sm.SetFOV);
        tips.onValueChanged.AddListener(sm.SetShowTooltips); faces.onValueChanged.AddListener(sm.SetShowConnectionFaces);
        hideWarn.onValueChanged.AddListener(sm.SetHideWarnings); invert.onValueChanged.AddListener(sm.SetInv);
        var padSens = MkSlider("ControllerSensitivity", options.transform, 0, 1);
        var freeLook = MkToggle("PilotingFreeLook", options.transform);
        Set(sm, ("controllerSensitivitySlider", padSens), ("pilotingFreeLookToggle", freeLook));
        padSens.onValueChanged.AddListener(sm.AdjustControllerSensitvity); freeLook.onValueChanged.AddListener(sm.SetPilotingFreeLook);
        var terrain = Scenes.LW.Dropdown("TerrainQuality", options.transform, "Low", "Medium", "High");
        var water = Scenes.LW.Dropdown("WaterQuality", options.transform, "Low", "Medium", "High", "Ultra");
        var quality = Scenes.LW.Dropdown("GameQuality", options.transform, "Very Low", "Low", "Medium", "High", "Very High", "Ultra"); // the quality levels
        var difficulty = Scenes.LW.Dropdown("Difficulty", options.transform, "Easy", "Normal", "Hard"); // ship costs 0, 1 and 2 times
        Set(sm, ("terrainQualityDropdown", terrain), ("waterQualityDropdown", water), ("gameQualityDropdown", quality), ("gameDifficultyDropdown", difficulty),
            ("terrainShader", Shader.Find("Terrain")), ("rockShader", Shader.Find("Rock")), ("cloudMaterial", new Material(Shader.Find("Clouds"))));
        terrain.onValueChanged.AddListener(sm.SetTerrainQuality); water.onValueChanged.AddListener(sm.SetWaterQuality);
        quality.onValueChanged.AddListener(sm.SetQualityLevel); difficulty.onValueChanged.AddListener(sm.SetDifficulty);
        ConfirmationPopup();
        options.SetActive(false); // hidden in the scene: menu.Start opens it once, so its Awake loads the settings
        MkButton("Apply", options.transform, "Apply", sm.ApplySettings);
        MkButton("Back", options.transform, "Back", () => m.SetMenuMode((int)menu.MenuMode.splashMenu));

        var shipStats = MkPanel("ShipStatsMenu", ct);
        MkButton("Back", shipStats.transform, "Back", () => m.SetMenuMode((int)menu.MenuMode.building));
        ShipStatRows(shipStats, g);
        var hudGo = UI("HUD", ct);

        // Saved ships browser (the garage's tile selector) and the tile prefab it makes.
        var tile = ShipTile();
        var saveBrowser = TileSelectorPanel("SaveBrowser", ct, tile, m, fc, TileSelector.MenuRole.loading);
        SaveBrowserControls(saveBrowser);

        // Crosshair and the hangar part tooltip.
        var ch = UI("Crosshair", ct, typeof(CrosshairManager)).GetComponent<CrosshairManager>();
        ch.actText = MkTMP("Action", ch.transform, "");
        ch.lBracket = UI("LBracket", ch.transform).GetComponent<RectTransform>(); ch.rBracket = UI("RBracket", ch.transform).GetComponent<RectTransform>();
        ch.lPivot = UI("LPivot", ch.transform).GetComponent<RectTransform>(); ch.rPivot = UI("RPivot", ch.transform).GetComponent<RectTransform>();
        ch.lAmmo = MkTMP("LAmmo", ch.transform, ""); ch.rAmmo = MkTMP("RAmmo", ch.transform, "");
        ch.dot = UI("Dot", ch.transform); ch._crosshairSize = 1; ch.baseBloomMult = 1;
        ch.connectionFaceDots = Enumerable.Range(0, 5).Select(i => UI("FaceDot" + i, ch.transform)).ToArray();
        ch.hitMarkerDatum = Enumerable.Range(0, 3).Select(i => new CrosshairManager.HitMarkerData { ticks = new Image[0], timeToDisplay = 0.3f, falloffCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)) }).ToArray();
        Parts.Set(ch, "toolTipText", MkTMP("ToolTip", ch.transform, ""));
        Parts.Set(ch, "dotParent", UI("Dots", ch.transform).GetComponent<RectTransform>());

        var tipGo = UI("PartTooltip", ct, typeof(UI_HangarManager));
        var hm = tipGo.GetComponent<UI_HangarManager>();
        hm.partStatsPopup = UI("Popup", tipGo.transform);
        hm.partName = MkText("PartName", hm.partStatsPopup.transform, "");
        var holderType = typeof(UI_HangarManager).GetNestedType("PartStatHolder", System.Reflection.BindingFlags.NonPublic);
        var holders = Array.CreateInstance(holderType, 4);
        for (int i = 0; i < 4; i++)
        {
            var h = Activator.CreateInstance(holderType);
            var root = UI("Stat" + i, hm.partStatsPopup.transform);
            Parts.Set(h, "root", root); Parts.Set(h, "title", MkText("Title", root.transform, "")); Parts.Set(h, "value", MkText("Value", root.transform, ""));
            holders.SetValue(h, i);
        }
        Set(hm, ("g", g), ("partStatHolders", holders));

        // Hangar markers and the screenshot rig used when saving.
        GameObject xcom = Child("XCOM", garageGo.transform), ycom = Child("YCOM", garageGo.transform), zcom = Child("ZCOM", garageGo.transform);
        var colMarker = Child("CoLMarker", garageGo.transform).transform;
        var shotRig = Child("ScreenshotRig", garageGo.transform).transform;
        var shotCam = Child("ScreenshotCamera", shotRig, typeof(Camera)).GetComponent<Camera>();
        shotCam.orthographic = true; shotCam.enabled = false;

        // UI sounds (kept across scenes by UIAudiomanager itself).
        var uiam = Root("UIAudio", typeof(UIAudiomanager)).GetComponent<UIAudiomanager>();
        foreach (var f in typeof(UIAudiomanager).GetFields().Where(f => f.FieldType == typeof(AudioSource)))
            f.SetValue(uiam, uiam.gameObject.AddComponent<AudioSource>());

        ChatCanvas();

        // Meta progress (quests, research, cosmetics): its own canvas, kept across scenes by QuestManager.
        var qmCanvas = Root("QuestCanvas", typeof(RectTransform), typeof(Canvas));
        var qt = qmCanvas.transform;
        var research = MkPanel("Research", qt);
        var rm = research.AddComponent<ResearchManager>();
        MkText("Title", research.transform, "Research");
        var rpage = UI("Page1", research.transform);
        Set(rm, ("researchTutorialPopup", MkText("Tutorial", research.transform, "Research unlocks new parts.").gameObject), ("pages", new[] { rpage }),
            ("researchPanel", rpage.GetComponent<RectTransform>()), ("researchNameText", MkText("Name", research.transform, "")),
            ("researchDescriptionText", MkText("Description", research.transform, "")), ("researchUnlocksText", MkText("Unlocks", research.transform, "")),
            ("researchButtonText", MkText("Status", research.transform, "")), ("researchProgressBar", UI("Progress", research.transform).GetComponent<RectTransform>()),
            ("costDisplays", new[] { Cost("Cost0", research), Cost("Cost1", research) }), ("shortcutProgress", Cost("Shortcut", research)));
        // Research nodes (held click, 2 s): Heavy Weaponry unlocks the Heavy Cannon for free; Medium Airships (heavier ships) costs 2 wood parcels.
        ResearchNode("HeavyWeaponry", rpage, rm, "Heavy Weaponry", "Heavier guns for your airship.", QuestManager.Challenge.rsHeavyWp);
        ResearchNode("MediumAirships", rpage, rm, "Medium Airships", "Fly ships of the medium mass class.", QuestManager.Challenge.rsMediumShips,
            new cubeProps.ResourceCost(CargoParcel.CargoItem.wood, 2));
        MkButton("Back", research.transform, "Back", () => m.SetMenuMode((int)menu.MenuMode.splashMenu));
        var challenges = MkPanel("Challenges", qt); var cosmetics = MkPanel("Cosmetics", qt); var stock = MkPanel("Stockpile", qt);
        var tutorials = MkPanel("Tutorials", qt); var haul = MkPanel("CargoHaul", qt);
        var questPanel = MkPanel("Quests", qt);
        var qlist = questPanel.AddComponent<QuestList>();
        var qm = qmCanvas.AddComponent<QuestManager>();
        var swap = TileSelectorPanel("ShipSwap", qt, tile, m, fc, TileSelector.MenuRole.swapping);
        ChallengeEntry Entry(string n, Transform p)
        {
            var e = UI(n, p, typeof(ChallengeEntry)).GetComponent<ChallengeEntry>();
            e.gameObject.SetActive(false);
            e.progressBar = UI("Bar", e.transform).GetComponent<RectTransform>();
            e.challengeName = MkText("Name", e.transform, ""); e.newText = MkText("New", e.transform, ""); e.challengeProgress = MkText("Progress", e.transform, "");
            e.border = UI("Border", e.transform);
            return e;
        }
        var datum = Enum.GetValues<QuestManager.Challenge>().Where(c => c >= 0).Select(ChallengeDatum).ToArray();
        QuestManager.Challenge[] easy = { QuestManager.Challenge.dailyHuntEasyContractComplete, QuestManager.Challenge.dailyDeliveryEasyContractComplete, QuestManager.Challenge.dailyHarvestEasyContractComplete },
            medium = { QuestManager.Challenge.dailyMediumHuntContract, QuestManager.Challenge.dailyMediumDeliveryContract, QuestManager.Challenge.dailyMediumHarvestContract },
            hard = { QuestManager.Challenge.dailyHardHuntContract, QuestManager.Challenge.dailyHardDeliveryContract, QuestManager.Challenge.dailyHardHarvestContract };
        QuestManager.Challenge[] dailyDone = { QuestManager.Challenge.dailyQuestIComplete, QuestManager.Challenge.dailyQuestIIComplete, QuestManager.Challenge.dailyQuestIIIComplete };
        string questName(int i) => i == 1 ? "First Expedition" : i == 16 ? "Synthesizers" : i >= 13 ? "Daily Quest " + (i - 12) : "Quest " + i;
        // the stages the game advances by their index (playerInventory's mining, the contracts' accept and complete, the artifact's sighting,
        // control and delivery, the smugglers' den, the synthesizer's control and claim); the others have one
        string[] stages = { "introMineWood introMineAetherium introMineNitranite introMineCyprium introMineMagnesite introMineOil introMineFloatStone", null,
            "acceptDelivery completeDelivery", "acceptHarvest completeHarvest", "acceptHunt completeHunt", null, null, null,
            "artifactEscortFound artifactEscortControlled artifactEscortDelivered", "smugglersDenKnown smugglersDenAttemptedSmuggler smugglersDenSmuggler",
            "acceptRescue completeRescue", "acceptCapture completeCapture", null, null, null, null, "controlSynth captureSynth" };
        var quests = Enumerable.Range(0, 17).Select(i => new QuestManager.Quest
        {
            questName = questName(i),
            questDescription = "",
            questStages = (stages[i]?.Split(' ').Select(Enum.Parse<QuestManager.Challenge>) ?? new[] { (QuestManager.Challenge)(i + 1) })
                .Select(c => new QuestManager.QuestStage { questChallenge = c, requiresChallenges = new QuestManager.Challenge[0] }).ToArray(),
            completionChallenge = i is >= 13 and < 16 ? dailyDone[i - 13] : QuestManager.Challenge.unachievable, // a daily's reward is claimed once a day
            completionReward = new cubeProps.PartCost(),
            menuHeader = MkText("Quest" + i, questPanel.transform, questName(i)).transform,
        }).ToArray();
        var dummy = Child("PlayerDummy", qt, typeof(PlayerDummy)).GetComponent<PlayerDummy>();
        dummy.tools = new[] { Child("Body", dummy.transform) }; dummy.bump = new[] { 0f }; dummy.origin = dummy;
        Set(qm, ("importableChatData", new TextAsset(JsonUtility.ToJson(new ChallengeFile { data = datum }))), ("allQuests", quests),
            ("cosmeticData", Enum.GetValues<QuestManager.Cosmetic>().Select(CosmeticDatum).ToArray()), ("cosmeticGroups", cosmeticGroups),
            ("testDummy", dummy), ("dummySwivel", Child("DummySwivel", qt).transform),
            ("shipColorPaletteBase", new Texture2D(16, 16)), ("shipSpecularPaletteBase", new Texture2D(16, 16)),
            ("shipCosmeticPreviewMaterial", new Material(Shader.Find("Standard"))),
            ("challengeEntryProto", Entry("ChallengeEntry", challenges.transform)), ("cosmeticEntryProto", Entry("CosmeticEntry", cosmetics.transform)),
            ("researchMenu", research), ("tutorialMenu", tutorials), ("challengeMenu", challenges), ("cosmeticMenu", cosmetics),
            ("stockpileMenu", stock), ("cargoHaulMenu", haul), ("questMenu", qlist), ("shipSwapMenu", swap.gameObject),
            ("dailyQuestsEasy", easy), ("dailyQuestsMedium", medium), ("dailyQuestsHard", hard));
        Set(qlist, ("qm", qm), ("completeQuestsHeader", UI("Complete", questPanel.transform).transform),
            ("uncompleteQuestsHeader", UI("Open", questPanel.transform).transform), ("unclaimedQuestsHeader", UI("Unclaimed", questPanel.transform).transform),
            ("claimRewardButton", UI("ClaimReward", questPanel.transform)), ("claimRewardText", MkText("ClaimRewardText", questPanel.transform, "")),
            ("trackButtonText", MkText("TrackText", questPanel.transform, "Track Quest")), ("trackQuestButton", UI("Track", questPanel.transform)),
            ("questObjectiveProto", Entry("Objective", questPanel.transform)), ("descriptionText", MkText("Description", questPanel.transform, "")));
        ProgressMenus(qm, qlist, m, splash.transform, hud.transform);
        var stockpileShown = (QuestManager.qm ? QuestManager.qm : qm).stockpileMenu.transform.Find("Stockpile").GetComponent<Text>(); // the kept quest canvas's column: QuestManager discards a later hangar's canvas, its column with it
        CargoHaulMenu(qm, haul);
        foreach (var p in new[] { research, challenges, cosmetics, stock, tutorials, haul, questPanel }) p.SetActive(false);

        // Notifications (NotificationCenter: the game's toasts, e.g. the Duelmaster's, challenge popups), on the quest canvas that
        // is kept across scenes; a popup shows its text for 5 s, then its clip's event removes it (DoneDisplaying) unless it is pinned;
        // its button unpins it (Unpin). Stored inactive: the center sets its notification before switching it on (OnEnable reads it).
        var popup = EngineHost.NewPrefab("Notification", typeof(RectTransform), typeof(NotificationPopup), typeof(Button), typeof(Animator)).GetComponent<NotificationPopup>();
        var shown = Scenes.LW.State("Show", "", 5, ">Done");
        shown.transitions[0].parameter = "pinned"; shown.transitions[0].max = 0;
        popup.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { states = { shown, Scenes.LW.State("Done", "", 1, "", "DoneDisplaying@0.01") } };
        popup.gameObject.SetActive(false);
        popup.text = MkText("Text", popup.transform, "");
        popup.button = popup.GetComponent<Button>();
        UnityEditor.Events.UnityEventTools.AddPersistentListener(popup.button.onClick, popup.Unpin);
        var notifications = UI("Notifications", qt, typeof(NotificationCenter));
        Set(notifications.GetComponent<NotificationCenter>(), ("popupPrefab", popup.gameObject), ("popupParent", notifications.transform), ("maxQueuedNotifications", 10));

        // Wiring the builder classes.
        var ghostMat = new Material(Shader.Find("Standard")) { name = "ghost" };
        Set(fc, ("bpfPrefab", buildPrefabs.bpf.gameObject), ("garageFunctions", g), ("menus", m), ("HUD", hudGo), ("ghostCube", gc),
            ("ghostCubeM", ghostM), ("wand", wand), ("placementSound", EngineHost.NewPrefab("PlacementSound", typeof(AudioSource))),
            ("ghostOn", ghostMat), ("ghostOff", ghostMat), ("ghostOffRed", ghostMat), ("invalidMaterial", ghostMat), ("coveredByAutoHammerMaterial", ghostMat),
            ("universalMaterial", ghostMat), ("cubeNameDisp", cubeName.gameObject), ("cubeStatDisps", stats), ("descriptionStat", desc),
            ("resourceCostDisplays", resCosts), ("unlocksWithText", unlocks), ("statsVLG", info.GetComponent<RectTransform>()),
            ("guidesHeader", guidesHeader), ("guidesLinkPrefab", guideLink.gameObject), ("mirrorModeText", mirrorText),
            ("mirrorModeLine", Child("MirrorLine", garageGo.transform)), ("mbm", mbm), ("depot", depotGo), ("targetInfo", partNameDisp.gameObject));
        gc.f = fc;
        Set(wand, ("a", wandGo.GetComponent<Animation>()), ("bottomIndicator", Child("Bottom", wandGo.transform).transform));
        pc.f = fc;
        Set(cam, ("player", player), ("mainCamera", camGo.GetComponent<Camera>()), ("uiCamera", uiCam.GetComponent<Camera>()));
        var leave = MkButton("Disconnect", ct2, "Leave Co-op Build", mbm.Disconnect).transform.parent.gameObject;
        leave.SetActive(false);
        Set(mbm, ("foc", fc), ("g", g), ("disconnectButton", leave));
        CoopBuildHUD(mbm, ct, ct2);
        Set(g, ("fc", fc), ("cd", cd), ("nameSaver", nameSaver), ("menus", m), ("groupCt", 4), ("fpMult", 1f),
            ("maxLight", 1000f), ("maxMedium", 2000f), ("maxHeavy", 3000f),
            ("partCountText", partCountT), ("firepowerText", fp), ("totalPressureText", pressure), ("totalDrawText", draw),
            ("totalCapTimeText", capTime), ("totalBuoyancyText", buoy), ("topSpeedText", topSpeed), ("rawFirepowerText", rawFp),
            ("stabilityText", stability), ("shipTypeText", shipType), ("cargoMassDisplay", cargoMass), ("cargoCapacityDisplay", cargoCap),
            ("resourceCostHUDDisplays", costRows), ("playerStockpileText", stockpileShown), ("resourceCostsText", costs), ("parcelCostsText", parcels),
            ("resourceFinalCostText", finalCosts), ("pursuitSpeedText", pursuit), ("compMeterAnim", compMeter),
            ("partCountHUDText", partCountHUD), ("movementDrawText", moveDraw), ("WeaponDrawsText", groupDraws), ("WeaponDrawText", weaponDraw),
            ("UtilityDrawText", utilDraw), ("vlg", vlg.GetComponent<RectTransform>()), ("warnings", warnings), ("costHeader", costHeader),
            ("warningScaleOverTime", new AnimationCurve(new Keyframe(0, 1), new Keyframe(5, 1))), ("CoLMarker", colMarker), ("showCoMText", showCoM),
            ("deleteConfirmationButton", UI("ConfirmDelete", ct2)), ("screenShotCamera", shotCam), ("cameraTransform", shotRig),
            ("saveTileSelector", saveBrowser), ("updatingShipsOverlay", MkText("UpdatingShips", ct, "Updating saved airships...").gameObject),
            ("nowBuildingFortWarning", fortWarn), ("needsATeleporter", needTele), ("tooManyTeleporters", manyTele),
            ("tooManyVehicles", manyVeh), ("tooManyWheels", manyWheels), ("placedNonFortPartOnFortWarning", nonFort),
            ("XCOM", xcom), ("YCOM", ycom), ("ZCOM", zcom), ("armorDisp", armorT), ("cpuDisp", cpuT), ("massDisp", massT), ("costDisp", liftT),
            ("partNameDisp", partNameDisp.gameObject), ("partCountDisp", partCountDisp.gameObject), ("defaultFiles", new[] { ExampleShip() }));
        foreach (var k in meters) Parts.Set(g, k.Key, k.Value);
        g.saveTileSelector = saveBrowser;
        g.updatingShipsOverlay.SetActive(false);
        Set(m, ("splashMenus", splash), ("partMenus", partMenus), ("optionsMenu", options), ("buildHUD", hud), ("shipStatsMenu", shipStats),
            ("foc", fc), ("partsMenu", partsMenu), ("clericalButtons", clerical), ("sandboxMapDropDown", sandboxDrop), ("welcomeMessage", welcome),
            ("claimableQuestPopup", claimable), ("depot", cd), ("KeyBinders", new GameObject[0]), ("sandboxMaps", maps),
            ("bottle", EngineHost.NewPrefab("bottle", typeof(localPlayer))), ("tileSelector", saveBrowser.gameObject));
        m.settingsMenu = sm; m.mainScript = camGo; m.player = player; m.cam = camGo; m.frame = garageGo; m.ground = floor;
        welcome.SetActive(false); claimable.SetActive(false); saveBrowser.gameObject.SetActive(false); swap.gameObject.SetActive(false);
        foreach (var w in warnings.Concat(new[] { fortWarn, needTele, manyTele, manyVeh, manyWheels, nonFort })) w.SetActive(false);

        foreach (var r in roots) r.SetActive(true);
    }

    // Chat (its own canvas; kept across scenes by ChatManager itself).
    internal static GameObject ChatCanvas()
    {
        var chatCanvas = Root("ChatCanvas", typeof(RectTransform), typeof(Canvas));
        chatCanvas.GetComponent<RectTransform>().sizeDelta = new Vector2(1920, 1080);
        var chat = UI("Chat", chatCanvas.transform);
        chat.GetComponent<RectTransform>().sizeDelta = new Vector2(500, 300);
        var chatBox = UI("Messages", chat.transform, typeof(VerticalLayoutGroup));
        var lines = Enumerable.Range(0, 8).Select(i => MkTMP("Line" + i, chatBox.transform, "")).ToArray();
        var chatInput = UI("Input", chat.transform, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        var cm = chat.AddComponent<ChatManager>();
        cm.chatContainer = chatBox; cm.chatMessages = lines; cm.chatRects = lines.Select(l => l.GetComponent<RectTransform>()).ToArray();
        cm.ipf = chatInput; cm.lg = chatBox.GetComponent<VerticalLayoutGroup>(); cm.canvas = chatCanvas.GetComponent<Canvas>();
        cm.messagesAnchor = chatBox.GetComponent<RectTransform>();
        chatInput.onEndEdit.AddListener(cm.SendChatMessage);
        Parts.Set(cm, "chatTypeText", MkTMP("Channel", chat.transform, "[Global]:"));
        return chatCanvas;
    }

    // The Input System actions UniversalInput indexes by UniversalControl, bound to keys (see the file's first comment).
    public static GameObject InputObject()
    {
        var keys = new Dictionary<UniversalControl, (KeyCode, float)[]>
        {
            [UniversalControl.moveHorizontal] = new[] { (KeyCode.D, 1f), (KeyCode.A, -1f) },
            [UniversalControl.moveForward] = new[] { (KeyCode.W, 1f), (KeyCode.S, -1f) },
            [UniversalControl.ascendDescend] = new[] { (KeyCode.Space, 1f), (KeyCode.LeftControl, -1f) },
            [UniversalControl.ladderAscDesc] = new[] { (KeyCode.Space, 1f), (KeyCode.LeftControl, -1f) },
            [UniversalControl.mouseX] = new[] { (KeyCode.RightArrow, 1f), (KeyCode.LeftArrow, -1f) },
            [UniversalControl.mouseY] = new[] { (KeyCode.UpArrow, 1f), (KeyCode.DownArrow, -1f) },
            [UniversalControl.mouseWheel] = new[] { (KeyCode.Home, 1f), (KeyCode.End, -1f) },
            [UniversalControl.leftClick] = new[] { (KeyCode.Mouse0, 1f) }, [UniversalControl.rightClick] = new[] { (KeyCode.Mouse1, 1f) },
            [UniversalControl.placePart] = new[] { (KeyCode.Mouse0, 1f) }, [UniversalControl.deletePart] = new[] { (KeyCode.Mouse1, 1f) },
            [UniversalControl.pickCube] = new[] { (KeyCode.Mouse2, 1f) }, [UniversalControl.nextFace] = new[] { (KeyCode.R, 1f) },
            [UniversalControl.rotatePart] = new[] { (KeyCode.Q, 1f) }, [UniversalControl.openMenus] = new[] { (KeyCode.Tab, 1f) },
            [UniversalControl.undo] = new[] { (KeyCode.Z, 1f) }, [UniversalControl.redo] = new[] { (KeyCode.X, 1f) },
            [UniversalControl.group1] = new[] { (KeyCode.Alpha1, 1f) }, [UniversalControl.group2] = new[] { (KeyCode.Alpha2, 1f) },
            [UniversalControl.group3] = new[] { (KeyCode.Alpha3, 1f) }, [UniversalControl.group4] = new[] { (KeyCode.Alpha4, 1f) },
            [UniversalControl.shiftUp] = new[] { (KeyCode.PageUp, 1f) }, [UniversalControl.shiftDown] = new[] { (KeyCode.PageDown, 1f) },
            [UniversalControl.shiftForward] = new[] { (KeyCode.I, 1f) }, [UniversalControl.shiftBackward] = new[] { (KeyCode.K, 1f) },
            [UniversalControl.shiftLeft] = new[] { (KeyCode.J, 1f) }, [UniversalControl.shiftRight] = new[] { (KeyCode.L, 1f) },
            [UniversalControl.openChat] = new[] { (KeyCode.T, 1f) }, [UniversalControl.submit] = new[] { (KeyCode.Return, 1f) },
            [UniversalControl.sendChat] = new[] { (KeyCode.Return, 1f) }, [UniversalControl.cancel] = new[] { (KeyCode.Escape, 1f) },
            [UniversalControl.activate] = new[] { (KeyCode.E, 1f) }, [UniversalControl.jump] = new[] { (KeyCode.Space, 1f) },
            [UniversalControl.pilotForward] = new[] { (KeyCode.W, 1f) }, [UniversalControl.pilotReverse] = new[] { (KeyCode.S, 1f) },
            [UniversalControl.pilotTurnRight] = new[] { (KeyCode.D, 1f) }, [UniversalControl.pilotTurnLeft] = new[] { (KeyCode.A, 1f) },
            [UniversalControl.pilotAscend] = new[] { (KeyCode.Space, 1f) }, [UniversalControl.pilotDescend] = new[] { (KeyCode.LeftControl, 1f) },
            [UniversalControl.pilotBrake] = new[] { (KeyCode.B, 1f) }, [UniversalControl.dismount] = new[] { (KeyCode.F, 1f) },
            [UniversalControl.reload] = new[] { (KeyCode.R, 1f) }, [UniversalControl.dropItem] = new[] { (KeyCode.G, 1f) },
            [UniversalControl.openMap] = new[] { (KeyCode.M, 1f) }, [UniversalControl.crouch] = new[] { (KeyCode.C, 1f) },
            [UniversalControl.equipTool1] = new[] { (KeyCode.Alpha1, 1f) }, [UniversalControl.equipTool2] = new[] { (KeyCode.Alpha2, 1f) },
            [UniversalControl.equipTool3] = new[] { (KeyCode.Alpha3, 1f) }, [UniversalControl.openPlayers] = new[] { (KeyCode.P, 1f) },
            [UniversalControl.openTeamChat] = new[] { (KeyCode.Y, 1f) }, [UniversalControl.swapChatChannel] = new[] { (KeyCode.U, 1f) },
            [UniversalControl.spectate] = new[] { (KeyCode.V, 1f) }, [UniversalControl.crewOrders] = new[] { (KeyCode.H, 1f) },
            [UniversalControl.openObjective] = new[] { (KeyCode.O, 1f) },
        };
        var asset = new InputActionAsset();
        var map = asset.AddActionMap("Player");
        foreach (UniversalControl c in Enum.GetValues(typeof(UniversalControl)))
        {
            var a = map.AddAction(c.ToString());
            if (keys.TryGetValue(c, out var ks)) foreach (var (k, v) in ks) a.Bind(k, v);
        }
        var go = new GameObject("UniversalInput");
        go.SetActive(false);
        go.AddComponent<PlayerInput>().actions = asset;
        Parts.Set(go.AddComponent<UniversalInput>(), "pi", go.GetComponent<PlayerInput>());
        go.SetActive(true);
        return go;
    }

    // The example ship the game ships with (garage.defaultFiles, BinaryFormatter bytes): loaded into an empty hangar
    // on first start and saved as "Ex Skiff". Hull, respawn chamber, helm, balloon on a column; engine, cannon, propeller beside.
    static TextAsset ExampleShip()
    {
        var asset = Scenes.LW.ShipText(Scenes.LW.Save((Parts.Hull, 24, 0, 24), (Parts.RespawnPod, 24, 1, 24), (Parts.Helm, 24, 2, 24), (Parts.Balloon, 24, 3, 24),
            (Parts.Engine, 24, 0, 25), (Parts.Cannon, 24, 1, 25), (Parts.Propeller, 24, 0, 23)));
        asset.name = "Skiff";
        return asset;
    }

    [Serializable] class ChallengeFile { public QuestManager.ChallengeData[] data; }

    // The meta-progress menus as the main menu opens them (Back returns there, or to the world HUD): challenges (a tab per
    // group; entries with their progress, the description of the one under the pointer), cosmetics (a tab per group; an
    // entry equips its cosmetic, the equipped one framed), quests (a header per quest shows it; claim, track), the
    // stockpile (the garage's stockpile column beside the resource names) and the guides the part menu links to.
    static void ProgressMenus(QuestManager qm, QuestList qlist, menu m, Transform splash, Transform buildHud)
    {
        GameObject challenges = qm.challengeMenu, cosmetics = qm.cosmeticMenu, stock = qm.stockpileMenu, guides = qm.tutorialMenu;
        MkButton("Challenges", splash, "Challenges", () => { m.ToggleChallengeMenu(); m.SetMenuMode((int)menu.MenuMode.challenges); });
        MkButton("Cosmetics", splash, "Cosmetics", () => { m.ToggleCosmeticMenu(); m.SetMenuMode((int)menu.MenuMode.cosmetics); });
        MkButton("Quests", splash, "Quests", () => m.SetMenuMode((int)menu.MenuMode.quests));
        MkButton("Stockpile", splash, "Stockpile", () => m.SetMenuMode((int)menu.MenuMode.stockpile));
        foreach (var p in new[] { challenges, cosmetics, qlist.gameObject, stock }) MkButton("Back", p, "Back", qm.ShowLastHangarMenu);

        qm.challengeGroups = challengeGroups;
        for (int i = 0; i < challengeGroups.Length; i++) { int g = i; MkButton("Group" + i, challenges, challengeGroups[i].groupName, () => qm.ShowChallengeGroup(g)); }
        qm.descriptionText = MkTMP("Description", challenges, "");
        UnityEngine.Object.DestroyImmediate(qm.challengeEntryProto.border); // no frame: the description follows the pointer
        for (int i = 0; i < cosmeticGroups.Length; i++) { int g = i; MkButton("Group" + i, cosmetics, cosmeticGroups[i].groupName, () => qm.ShowCosmeticGroup(g)); }
        qm.cosmeticDescription = MkTMP("Description", cosmetics, "");
        var ce = qm.cosmeticEntryProto;
        UnityEditor.Events.UnityEventTools.AddPersistentListener(ce.gameObject.AddComponent<Button>().onClick, ce.Equipcosmetic);
        MkText("Text", ce.border, "Equipped");
        ce.border.SetActive(false);

        for (int i = 0; i < qm.allQuests.Length; i++) { int q = i; qm.allQuests[i].menuHeader.gameObject.AddComponent<Button>().onClick.AddListener(() => qlist.InspectQuest(q)); }
        qlist.transform.Find("ClaimReward").gameObject.AddComponent<Button>().onClick.AddListener(qlist.ClaimQuestReward);
        qlist.transform.Find("Track").gameObject.AddComponent<Button>().onClick.AddListener(qlist.PinVisibleQuest);
        foreach (var b in new[] { "ClaimReward", "Track" }) qlist.transform.Find(b).gameObject.SetActive(false); // until a quest is inspected

        MkText("Resources", stock, string.Join("\n", Enumerable.Range(0, CargoParcel.allCargoDatas.acquireableCargoCount).Select(i => CargoParcel.GetCargoName((int)i.TransformIndexToCargo()))));
        foreach (var n in new[] { "StockpileLabel", "Stockpile" }) buildHud.Find(n).SetParent(stock.transform, false);

        var td = guides.AddComponent<TutorialDisplay>();
        var scroll = UI("Scroll", guides, typeof(ScrollRect)).GetComponent<ScrollRect>();
        var page = UI("Page", scroll.transform, typeof(VerticalLayoutGroup)).transform;
        var line = MkTMP("Text", page, "");
        line.gameObject.SetActive(false);
        Set(td, ("textParent", page), ("textPrefab", line.gameObject), ("scrollBar", scroll));
        MkButton("Back", guides, "Back", () => { qm.ToggleTutorialMenu(false); qm.ShowLastHangarMenu(); });
        foreach (var (file, text) in guideTexts)
        {
            var t = ScriptableObject.CreateInstance<TutorialText>();
            Parts.Set(t, "baseText", text);
            EngineHost.RegisterResource("Tutorials/" + file, t);
        }
    }

    // Challenge data (the game's ChallengeData.bytes): one per challenge, done once; the ones behind a Steam achievement
    // link to it (its index in SteamAchievements' table) and say the deed its comment names; "complete all research"
    // counts every research of the tree (two in the start). Each notifies the player of its progress (a popup).
    static QuestManager.ChallengeData ChallengeDatum(QuestManager.Challenge c)
    {
        var d = new QuestManager.ChallengeData { challenge = c, name = Nice(c.ToString()), shortName = Nice(c.ToString()), description = Nice(c.ToString()), goal = 1, notifyOfProgress = true };
        if (achievements.TryGetValue(c, out var a)) { d.linkedToAchievement = true; d.linkedAchievement = a.id; d.description = a.deed; }
        if (c.ToString().StartsWith("completeAllResearch")) d.goal = 2;
        return d;
    }

    static readonly Dictionary<QuestManager.Challenge, (uint id, string deed)> achievements = new Dictionary<QuestManager.Challenge, (uint, string)>
    {
        [QuestManager.Challenge.achDeliveryFirst] = (0, "Deliver your first parcel."), [QuestManager.Challenge.achHuntFirst] = (1, "Kill your first whale."),
        [QuestManager.Challenge.achRescueFirst] = (2, "Rescue your first parcel from a shipwreck."), [QuestManager.Challenge.achCaptureFirst] = (3, "Capture your first installation."),
        [QuestManager.Challenge.achHarvestFirst] = (4, "Harvest your first piece of ore."), [QuestManager.Challenge.achWhaleKill] = (5, "Kill a whale."),
        [QuestManager.Challenge.achMechalodonKill] = (6, "Kill a mechalodon."), [QuestManager.Challenge.achInstallationClear] = (7, "Kill all the defenders of an installation."),
        [QuestManager.Challenge.achHuntARankFirst] = (8, "Complete a high hunter contract."), [QuestManager.Challenge.achGhostShipDestroyed] = (9, "Destroy your first ghost ship."),
        [QuestManager.Challenge.achSmugglingFirst] = (11, "Reach 10000 gold while smuggling."), [QuestManager.Challenge.achFrancisDrake] = (12, "Francis Drake."),
        [QuestManager.Challenge.achPirateHunter] = (13, "Kill your first pirate."), [QuestManager.Challenge.openedGuides] = (14, "Open a guide."),
        [QuestManager.Challenge.completeAllResearchEasy] = (15, "Complete all research on easy."), [QuestManager.Challenge.completeAllResearchMedium] = (16, "Complete all research on medium."),
        [QuestManager.Challenge.completeAllResearchHard] = (17, "Complete all research on hard."),
    };

    static QuestManager.ChallengeGroup Group(string name, params QuestManager.Challenge[] cs) => new QuestManager.ChallengeGroup { groupName = name, challenges = cs };
    static readonly QuestManager.ChallengeGroup[] challengeGroups =
    {
        Group("Guides and Research", QuestManager.Challenge.openedGuides, QuestManager.Challenge.rsHeavyWp, QuestManager.Challenge.rsMediumShips,
            QuestManager.Challenge.completeAllResearchEasy, QuestManager.Challenge.completeAllResearchMedium),
        Group("First Expedition", QuestManager.Challenge.introMineWood, QuestManager.Challenge.introMineAetherium, QuestManager.Challenge.extractAtEdge,
            QuestManager.Challenge.extractAtFort, QuestManager.Challenge.extractionIntroQuest),
        Group("Contracts", QuestManager.Challenge.acceptDelivery, QuestManager.Challenge.completeDelivery, QuestManager.Challenge.acceptHarvest,
            QuestManager.Challenge.completeHarvest, QuestManager.Challenge.acceptHunt, QuestManager.Challenge.completeHunt),
        Group("Achievements", QuestManager.Challenge.achDeliveryFirst, QuestManager.Challenge.achHarvestFirst, QuestManager.Challenge.achHuntFirst,
            QuestManager.Challenge.achRescueFirst, QuestManager.Challenge.achCaptureFirst, QuestManager.Challenge.achPirateHunter),
    };

    // Cosmetic data: one per cosmetic, free unless a challenge names it (the bought mustaches); groups of the airman's body,
    // the first of each the default.
    static QuestManager.CosmeticData CosmeticDatum(QuestManager.Cosmetic c) => new QuestManager.CosmeticData { name = Nice(c.ToString()), description = Nice(c.ToString()),
        challengeToUnlock = Enum.TryParse<QuestManager.Challenge>("buy" + Nice(c.ToString()), out var buy) ? buy : QuestManager.Challenge.none };
    static QuestManager.CosmeticGroup Cosmetics(string name, bool required, params QuestManager.Cosmetic[] cs) => new QuestManager.CosmeticGroup { groupName = name, required = required, cosmetics = cs };
    static readonly QuestManager.CosmeticGroup[] cosmeticGroups =
    {
        Cosmetics("Heads", true, QuestManager.Cosmetic.airmanHead, QuestManager.Cosmetic.murmilloHead, QuestManager.Cosmetic.nobleHead, QuestManager.Cosmetic.pirateHat),
        Cosmetics("Chests", true, QuestManager.Cosmetic.airmanChest, QuestManager.Cosmetic.wolfPeltChest, QuestManager.Cosmetic.pigeonChest),
        Cosmetics("Legs", true, QuestManager.Cosmetic.airmanLeg, QuestManager.Cosmetic.pegLeg, QuestManager.Cosmetic.kegLeg),
        Cosmetics("Mustaches", false, QuestManager.Cosmetic.mustache, QuestManager.Cosmetic.blackMustache, QuestManager.Cosmetic.goldMustache, QuestManager.Cosmetic.aetheriumMustache),
    };

    // The guides the part menu links to (Resources "Tutorials/..."), one page each.
    static readonly (string file, string text)[] guideTexts =
    {
        ("WeaponGroupsTutorial", "<b>Weapon Groups</b>\nLook at a weapon in the hangar and press 1-4 to put it in that group. At the helm, 1-4 turn the groups on and off, and the left mouse button fires the groups that are on."),
        ("FirepowerTutorial", "<b>Firepower</b>\nEvery weapon adds firepower. A ship carries firepower in proportion to its mass: the build HUD shows firepower per mass and warns when there is too much."),
        ("PressureTutorial", "<b>Pressure</b>\nEngines make pressure; propellers and weapons draw it. When they draw more than the engines make, the ship moves and fires slower."),
        ("StabilityTutorial", "<b>Air Stability</b>\nBalloons lift the ship: their lift must carry its mass, and at most 1.5 times it. Spread them around the center of mass to keep the ship level."),
        ("SpeedTutorial", "<b>Speed</b>\nPropellers push the ship. Its top speed rises with their thrust and falls with its mass."),
        ("AutohammerTutorial", "<b>Autohammers</b>\nAn autohammer repairs the parts around it; the parts it covers show while you hold one."),
        ("CargoTubeTutorial", "<b>Cargo Tubes</b>\nCargo tubes carry parcels between the cargo pads and refineries of a ship."),
    };

    // Co-op building with Steam friends (MultiBuildManager): a friend's request ("X wants to join you": accept or decline), the
    // co-build panel among the options (who builds here, invite friends through Steam's overlay, sync them all, close the
    // hangar to friends) and a builder's avatar with its name tag.
    static void CoopBuildHUD(MultiBuildManager mbm, Transform canvas, Transform options)
    {
        var dialog = UI("AcceptDialog", canvas);
        var text = MkText("Text", dialog, "");
        MkButton("Accept", dialog, "Accept", () => { mbm.AcceptConnection(); mbm.CloseAcceptDialog(); });
        MkButton("Decline", dialog, "Decline", mbm.CloseAcceptDialog);
        dialog.SetActive(false);
        var coop = UI("CoopBuild", options);
        MkText("BuildersLabel", coop, "Building here:");
        var builders = MkText("Builders", coop, "");
        MkButton("Invite", coop, "Invite Friends", mbm.OpenInviteHUD);
        MkButton("SyncAll", coop, "Sync All", mbm.SyncAll);
        MkButton("DisableJoining", coop, "Disable Joining", mbm.DisableJoining);
        var bp = Scenes.LW.Prefab("BuildPlayer", null, typeof(BuildPlayer)).GetComponent<BuildPlayer>();
        bp.bod = Scenes.LW.Prefab("Body", bp.transform).transform; bp.eye = Scenes.LW.Prefab("Eye", bp.transform).transform;
        bp.textMesh = Scenes.LW.Prefab("Name", bp.transform, typeof(TextMeshPro)).GetComponent<TextMeshPro>();
        Set(mbm, ("acceptDialog", dialog), ("acceptDialogText", text), ("lobbyListText", builders), ("buildPlayerPrefab", bp.gameObject));
    }

    static string Nice(string n) => char.ToUpper(n[0]) + n.Substring(1);

    static Transform Tr(object p) => p is GameObject g ? g.transform : (Transform)p;

    static GameObject Root(string name, params Type[] types)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (var t in types) go.AddComponent(t);
        roots.Add(go);
        return go;
    }

    static GameObject Child(string name, object parent, params Type[] types)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Tr(parent), false);
        foreach (var t in types) go.AddComponent(t);
        return go;
    }

    static GameObject UI(string name, object parent, params Type[] types) => Child(name, parent, new[] { typeof(RectTransform) }.Concat(types).ToArray());
    static GameObject MkPanel(string name, object parent) => UI(name, parent, typeof(Image));

    static Text MkText(string name, object parent, string text)
    {
        var t = UI(name, parent, typeof(Text)).GetComponent<Text>();
        t.text = text;
        return t;
    }

    static TextMeshProUGUI MkTMP(string name, object parent, string text)
    {
        var t = UI(name, parent, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    // A button with a Text label (returned); onClick calls the game's public method, as the scene's persistent call does.
    static Text MkButton(string name, object parent, string label, UnityAction onClick)
    {
        var b = UI(name, parent, typeof(Image), typeof(Button));
        b.GetComponent<Button>().onClick.AddListener(onClick);
        return MkText("Text", b.transform, label);
    }

    static ResearchCost Cost(string name, object parent)
    {
        var rc = UI(name, parent, typeof(ResearchCost)).GetComponent<ResearchCost>();
        rc.resourceText = MkText("Resource", rc.transform, ""); rc.resourceProgress = MkText("Progress", rc.transform, "");
        rc.progressBar = UI("Bar", rc.transform).GetComponent<RectTransform>();
        return rc;
    }

    static void ResearchNode(string name, object page, ResearchManager rm, string title, string description, QuestManager.Challenge completes, params cubeProps.ResourceCost[] cost)
    {
        var node = UI(name, page, typeof(Image)).AddComponent<ResearchItem>();
        node.researchName = title; node.reseatchDescription = description; node.challengeCompletes = completes; node.researchCost = cost;
        Set(node, ("rm", rm), ("challengesRequiredToAttempt", new QuestManager.Challenge[0]),
            ("researchStatusRing", UI("Ring", node.transform, typeof(Image)).GetComponent<Image>()), ("researchIcon", node.GetComponent<Image>()));
    }

    // The haul summary back in the hangar (QuestManager.ShowCargoHaul): the resources' names, the bounties, and a column per
    // haul made from the hidden one.
    static void CargoHaulMenu(QuestManager qm, GameObject haul)
    {
        var hauls = UI("Hauls", haul.transform, typeof(VerticalLayoutGroup));
        var column = MkText("Haul", hauls.transform, "");
        column.gameObject.SetActive(false);
        Set(qm, ("resourceNamesText", MkText("Resources", haul.transform, "")), ("collectedBountyText", MkText("CollectedBounty", haul.transform, "")),
            ("acquiredBountyText", MkText("AcquiredBounty", haul.transform, "")), ("cargoHaulDisplayPrefab", column.gameObject),
            ("cargoMenuLG", haul.GetComponent<RectTransform>()), ("cargoHaulsLG", hauls.GetComponent<RectTransform>()));
    }

    static custCube Row(string name, object parent, params Type[] extra)
    {
        var row = UI(name, parent, new[] { typeof(custCube) }.Concat(extra).ToArray()).GetComponent<custCube>();
        row.nameText = MkText("Name", row.transform, ""); row.valueText = MkText("Value", row.transform, "");
        row.rect = row.GetComponent<RectTransform>();
        return row;
    }

    static GameObject Warning(string name, object parent, string text)
    {
        var w = UI(name, parent);
        MkText("Text", w.transform, text);
        return w;
    }

    // The confirmation popup prefab (Resources "AreYouSurePopup"): its text, and two buttons that close it before their effect.
    static void ConfirmationPopup()
    {
        var popup = EngineHost.NewPrefab("AreYouSurePopup", typeof(RectTransform), typeof(Image), typeof(AreYouSurePopup));
        Button button(string name) { var b = UI(name, popup, typeof(Image), typeof(Button)).GetComponent<Button>(); UnityEditor.Events.UnityEventTools.AddBoolPersistentListener(b.onClick, popup.SetActive, false); return b; }
        var (yes, no) = (button("Yes"), button("No"));
        Set(popup.GetComponent<AreYouSurePopup>(), ("generalText", MkTMP("Text", popup, "")), ("titleText", MkTMP("Title", popup, "")),
            ("yesButton", yes), ("yesText", MkTMP("Text", yes.transform, "")), ("noButton", no), ("noText", MkTMP("Text", no.transform, "")));
        EngineHost.RegisterResource("AreYouSurePopup", popup);
    }

    static Slider MkSlider(string name, object parent, float min, float max)
    {
        var s = UI(name, parent, typeof(Slider)).GetComponent<Slider>();
        s.minValue = min; s.maxValue = max;
        return s;
    }
    static Toggle MkToggle(string name, object parent) => UI(name, parent, typeof(Toggle)).GetComponent<Toggle>();

    // The saved-ship tile prefab (TSTile) the tile selectors make, one per .ship file.
    internal static GameObject ShipTile()
    {
        var tile = EngineHost.NewPrefab("ShipTile", typeof(RectTransform), typeof(Image), typeof(Button), typeof(TSTile));
        var tileText = EngineHost.NewPrefab("Name", typeof(RectTransform), typeof(Text)); tileText.transform.SetParent(tile.transform, false);
        var tileImg = EngineHost.NewPrefab("Image", typeof(RectTransform), typeof(RawImage)); tileImg.transform.SetParent(tile.transform, false);
        var tileBorder = EngineHost.NewPrefab("Border", typeof(RectTransform)); tileBorder.transform.SetParent(tile.transform, false);
        var tst = tile.GetComponent<TSTile>();
        tst.t = tileText.GetComponent<Text>(); tst.butt = tile.GetComponent<Button>(); tst.border = tileBorder;
        Parts.Set(tst, "img", tileImg.GetComponent<RawImage>());
        return tile;
    }

    internal static TileSelector TileSelectorPanel(string name, object parent, GameObject tilePrefab, menu m, focus fc, TileSelector.MenuRole role)
    {
        var p = UI(name, parent, typeof(Image));
        var ts = p.AddComponent<TileSelector>();
        var container = UI("Tiles", p.transform);
        var layout = UI("Layout", container.transform, typeof(GridLayoutGroup));
        Set(ts, ("menuRole", role), ("mainMenu", m), ("foc", fc), ("tilePrefab", tilePrefab),
            ("tileContainer", container.GetComponent<RectTransform>()), ("tileLayout", layout.GetComponent<RectTransform>()),
            ("gridLayoutGroup", layout.GetComponent<GridLayoutGroup>()), ("searchField", UI("Search", p.transform, typeof(InputField)).GetComponent<InputField>()),
            ("scrollbar", UI("Scrollbar", p.transform, typeof(Scrollbar)).GetComponent<Scrollbar>()),
            ("thumbnailToggle", MkToggle("Thumbnails", p.transform)), ("generatingTilesPopup", UI("Generating", p.transform)),
            ("selectedShipImage", UI("Selected", p.transform, typeof(RawImage)).GetComponent<RawImage>()),
            ("selectedShipDetails", MkTMP("Details", p.transform, "")), ("sortTabs", new SortTabSource[0]));
        MkButton("Close", p.transform, "Close", ts.CloseMenu);
        return ts;
    }

    // The sandbox: the garage's migrateToBattle takes the built ship (in the bottle it makes) to scene "battle",
    // from the splash menu's Sandbox button (after the garage's checks; no part-by-part verification: RequireVerification off) or /sandbox;
    // and to the lobby when ChatManager joins a friend's match.
    static void Sandbox(GameObject splash, garage g)
    {
        var mtb = Child("Sandbox", g.transform).AddComponent<migrateToBattle>();
        var failed = Warning("VerificationFailed", splash, "Verification failed: see the chat");
        failed.SetActive(false);
        Set(mtb, ("bottle", EngineHost.NewPrefab("bottle", typeof(localPlayer))), ("vFailedWarning", failed));
        MkButton("Sandbox", splash, "Sandbox", () => mtb.migrate("battle"));
        g.sandboxMTB = g.battleMTB = mtb;
    }

    // The save browser's own controls: its lists (sort tabs), load/delete, the selected ship's archive/favourite/clear-tag
    // buttons, and the Workshop upload (the upload menu with its terms, and the in-progress, complete and failed popups).
    static void SaveBrowserControls(TileSelector ts)
    {
        var p = ts.transform;
        var tabs = new[] { ("All", "All"), ("Favorite", "Favourites"), ("Archive", "Archive"), ("Workshop", "Workshop") }.Select(t =>
        {
            var sts = UI("Tab" + t.Item1, p, typeof(SortTabSource)).GetComponent<SortTabSource>();
            sts.sortString = t.Item1; sts.activeIndicator = UI("Active", sts.transform);
            MkButton("Button", sts.transform, t.Item2, () => ts.SetSortTab(sts));
            return sts;
        }).ToArray();
        MkButton("LoadShip", p, "Load", ts.LoadActiveTile);
        MkButton("DeleteShip", p, "Delete", ts.DeleteActiveTile);
        GameObject tagButton(string name, string label, UnityAction a) => MkButton(name, p, label, a).transform.parent.gameObject;
        var archive = tagButton("AddToArchive", "Archive", () => ts.SetSelectedShipTab("Archive"));
        var favourite = tagButton("AddToFavorites", "Favourite", ts.FavoriteActiveTile);
        var clear = tagButton("ClearTags", "Clear Tag", () => ts.SetSelectedShipTab(""));
        var upload = UI("UploadMenu", p, typeof(Image));
        MkText("Terms", upload.transform, "Uploads the selected ship to the Steam Workshop, under the Workshop legal agreement.");
        MkButton("Upload", upload.transform, "Upload", ts.StartSteamUpload);
        MkButton("TermsOfService", upload.transform, "Terms of Service", ts.OpenTermsOfService);
        MkButton("Cancel", upload.transform, "Cancel", () => upload.SetActive(false));
        MkButton("UploadToWorkshop", p, "Upload to Workshop", () => upload.SetActive(true));
        MkButton("OpenWorkshop", p, "Open Workshop", ts.OpenWorkshop);
        var inProgress = Warning("UploadInProgress", p, "Uploading to the Workshop...");
        GameObject popup(string name, string text) { var w = Warning(name, p, text); MkButton("Ok", w.transform, "OK", ts.UploadCompleteAcknowledge); return w; }
        var complete = popup("UploadComplete", "Upload complete!");
        var failed = popup("UploadFailed", "Upload failed.");
        foreach (var o in new[] { archive, favourite, clear, upload, inProgress, complete, failed }) o.SetActive(false);
        Set(ts, ("sortTabs", tabs), ("addToArchiveButton", archive), ("addToFavoritesButton", favourite), ("clearTagsButton", clear),
            ("uploadMenu", upload), ("uploadInProgress", inProgress), ("uploadComplete", complete), ("uploadFailed", failed));
    }

    // The Ship Stats panel (ShipStatDisplayManager): a row per stat it shows (ShipStatUIDisplay), refreshed as the panel opens.
    static void ShipStatRows(GameObject panel, garage g)
    {
        var ssdm = panel.AddComponent<ShipStatDisplayManager>();
        var statType = typeof(ShipStatUIDisplay).GetNestedType("ShipStat", System.Reflection.BindingFlags.NonPublic);
        var rows = new List<ShipStatUIDisplay>();
        foreach (var (stat, label) in new[] { ("weaponHP", "Weapon HP"), ("balloonHP", "Balloon HP"), ("engineHP", "Engine HP"),
            ("wellHP", "Well HP"), ("propellerHP", "Propeller HP"), ("topSpeed", "Top speed"), ("thrust", "Thrust"), ("thrustCap", "Thrust cap"),
            ("drag", "Drag"), ("weaponHPperFP", "Weapon HP per firepower"), ("verticalTopSpeed", "Vertical top speed"), ("verticalThrust", "Vertical thrust") })
        {
            var row = UI(char.ToUpper(stat[0]) + stat.Substring(1), panel, typeof(ShipStatUIDisplay)).GetComponent<ShipStatUIDisplay>();
            MkText("Label", row.transform, label);
            Set(row, ("manager", ssdm), ("statText", MkText("Value", row.transform, "")), ("statToShow", Enum.Parse(statType, stat)));
            rows.Add(row);
        }
        Set(ssdm, ("statDisplays", rows), ("g", g));
    }

    static void Set(object target, params (string field, object value)[] values)
    {
        foreach (var (f, v) in values) Parts.Set(target, f, v);
    }
}
