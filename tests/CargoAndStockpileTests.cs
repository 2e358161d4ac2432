using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;
using Cargo = CargoParcel.CargoItem;

// The expedition economy's stockpile (QuestManager, kept under persistentDataPath/progress): paying for a ship,
// banking an extracted ship's parts and cargo, wired as the hangar and world scenes do.
public class CargoAndStockpileTests : EngineTest
{
    // Errors and exceptions the game logged (the engine logs what a frame or callback throws).
    readonly List<string> errors = new List<string>();
    public CargoAndStockpileTests() { EngineHost.Logged += (type, msg) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(msg); }; }
    void NoErrors() => Assert.True(errors.Count == 0, string.Join("\n", errors));

    static GameObject Child(string name, Transform parent, params Type[] types)
    {
        var g = new GameObject(name, types);
        g.transform.SetParent(parent);
        return g;
    }

    static int Wood => QuestManager.qm.resourceStockpile.resources[Cargo.wood.CargoToIndex()];
    static int Oil => QuestManager.qm.resourceStockpile.resources[Cargo.oil.CargoToIndex()];

    // A run of the game: the master scene's buildPrefabs (starter ships' first 150 wood free), the chat, and the
    // hangar's QuestManager (meta progress, loaded from the data folder in Awake). Returns the chat's lines.
    static TextMeshProUGUI[] Run(params GameObject[] parts)
    {
        // SteamManager allows one Steam API init a process; each run is a session of its own.
        typeof(SteamManager).GetField("s_EverInialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        var bpfGo = new GameObject("buildPrefabs");
        bpfGo.SetActive(false);
        var bpf = bpfGo.AddComponent<buildPrefabs>();
        bpf.prefabs = parts;
        int n = CargoParcel.allCargoDatas.cargoDatas.Length;
        Set(bpf, "resourceStockpileCaps", Enumerable.Repeat(99999, n).ToArray());
        var deductions = new int[n];
        deductions[(int)Cargo.wood] = 150;
        Set(bpf, "resourceCostDeductions", deductions);
        Set(bpf, "rewardCargo", new[] { Cargo.wood, Cargo.aetherium, Cargo.oil }); // the daily quests' rewards
        bpfGo.SetActive(true);

        var actions = new InputActionAsset(); // the input relay the chat reads its keys from
        var map = actions.AddActionMap("Player");
        foreach (string c in Enum.GetNames(typeof(UniversalControl))) map.AddAction(c);
        var input = new GameObject("Input");
        input.SetActive(false);
        input.AddComponent<PlayerInput>().actions = actions;
        Set(input.AddComponent<UniversalInput>(), "pi", input.GetComponent<PlayerInput>());
        input.SetActive(true);

        var chatGo = new GameObject("Chat");
        chatGo.SetActive(false);
        var chat = chatGo.AddComponent<ChatManager>();
        chat.chatContainer = Child("container", chatGo.transform, typeof(RectTransform));
        var lines = Enumerable.Range(0, 6).Select(i => Child("line" + i, chat.chatContainer.transform, typeof(RectTransform), typeof(TextMeshProUGUI))).ToArray();
        chat.chatRects = lines.Select(l => (RectTransform)l.transform).ToArray();
        chat.chatMessages = lines.Select(l => l.GetComponent<TextMeshProUGUI>()).ToArray();
        chat.ipf = Child("input", chatGo.transform, typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        Set(chat, "chatTypeText", Child("channel", chatGo.transform, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
        chatGo.SetActive(true);

        PlayerPrefs.SetInt("pinnedQuest", -1); // a returning player: no first-expedition quest to pin
        var qmGo = new GameObject("QuestCanvas", typeof(RectTransform), typeof(Canvas));
        qmGo.SetActive(false);
        var qm = qmGo.AddComponent<QuestManager>();
        var datum = Enum.GetNames(typeof(QuestManager.Challenge)).Select(c => new QuestManager.ChallengeData { name = c, goal = c == "none" ? 0 : 1 }).ToArray();
        var dummy = Child("PlayerDummy", qmGo.transform, typeof(PlayerDummy)).GetComponent<PlayerDummy>();
        dummy.tools = new[] { Child("Body", dummy.transform) }; dummy.bump = new[] { 0f }; dummy.origin = dummy;
        dummy.cosmeticAnchors = new PlayerCosmeticAnchor[0]; dummy.teamColoredRends = new TeamColoredRender[0];
        var quests = Enumerable.Range(0, 16).Select(i => new QuestManager.Quest { questDescription = "", completionReward = new cubeProps.PartCost(),
            questStages = new[] { new QuestManager.QuestStage { questChallenge = (QuestManager.Challenge)(i + 1), requiresChallenges = new QuestManager.Challenge[0] } } }).ToArray();
        var dailies = new[] { (QuestManager.Challenge)2, (QuestManager.Challenge)3 };
        ChallengeEntry Entry(string name) => Child(name, qmGo.transform, typeof(RectTransform), typeof(ChallengeEntry)).GetComponent<ChallengeEntry>();
        foreach (var (f, v) in new (string, object)[] {
            ("importableChatData", new TextAsset(JsonUtility.ToJson(new ChallengeFile { data = datum }))),
            ("cosmeticData", new QuestManager.CosmeticData[0]), ("cosmeticGroups", new QuestManager.CosmeticGroup[0]),
            ("testDummy", dummy), ("dummySwivel", Child("DummySwivel", qmGo.transform).transform),
            ("shipColorPaletteBase", new Texture2D(16, 16)), ("shipSpecularPaletteBase", new Texture2D(16, 16)),
            ("shipCosmeticPreviewMaterial", new Material(Shader.Find("Standard"))),
            ("challengeEntryProto", Entry("ChallengeEntry")), ("cosmeticEntryProto", Entry("CosmeticEntry")),
            ("researchMenu", Child("Research", qmGo.transform)), ("challengeMenu", Child("Challenges", qmGo.transform)),
            ("cosmeticMenu", Child("Cosmetics", qmGo.transform)), ("shipSwapMenu", Child("ShipSwap", qmGo.transform)),
            ("allQuests", quests), ("dailyQuestsEasy", dailies), ("dailyQuestsMedium", dailies), ("dailyQuestsHard", dailies) })
            Set(qm, f, v);
        qmGo.SetActive(true);
        return chat.chatMessages;
    }

    [Serializable] class ChallengeFile { public QuestManager.ChallengeData[] data; }

    // A part as the hangar's part list holds it (cubeProps with its cost; its battle prefab a shipPart).
    static GameObject Part(int id, int woodCost, params Type[] battle)
    {
        var go = EngineHost.NewPrefab("part" + id, typeof(cubeProps));
        var cp = go.GetComponent<cubeProps>();
        cp.objID = id; cp.maxHp = 100; cp.mass = 50;
        cp.partCost = new cubeProps.PartCost(Cargo.wood, woodCost);
        cp.battlePF = EngineHost.NewPrefab("part" + id + " (battle)", new[] { typeof(BoxCollider), typeof(shipPart) }.Concat(battle).ToArray());
        return go;
    }

    static SaveData3 Save(params int[] ids) => new SaveData3
    {
        version = 1, objID = ids, rot = new byte[ids.Length], savedWeaponGroups = ids.Select(i => (sbyte)-1).ToArray(),
        posx = ids.Select((_, i) => (byte)(24 + i)).ToArray(), posy = new byte[ids.Length], posz = ids.Select(i => (byte)24).ToArray(),
    };

    static int[] Haul(Cargo c, int amount)
    {
        var haul = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        haul[c.CargoToIndex()] = amount;
        return haul;
    }

    // The match manager of an expedition world, on the game's network manager as a server.
    static GMData Expedition()
    {
        var go = new GameObject("GMData");
        go.SetActive(false);
        var gm = go.AddComponent<GMData>();
        gm.GameMode = GameModesData.GameModes.expedition;
        var row = EngineHost.NewPrefab("ScoreboardPlayer", typeof(RectTransform), typeof(ScoreboardPlayer));
        var scp = row.GetComponent<ScoreboardPlayer>();
        var popup = Child("popup", row.transform, typeof(RectTransform), typeof(ScPPopup)).GetComponent<ScPPopup>();
        foreach (var b in new[] { "kickButton", "addAllyButton", "removeAllyButton", "inviteButton", "profileButton", "unmute", "mute", "unban", "ban", "faction" })
            Set(popup, b, Child(b, popup.transform));
        foreach (var g in new[] { "allyIndicator", "reverseAllyIndicator", "crewStopper" })
            Set(scp, g, Child(g, row.transform));
        foreach (var t in new[] { "playerName", "shipDamage", "shipRepair", "kills" })
            Set(scp, t, Child(t, row.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>());
        Set(scp, "popup", popup);
        Set(gm, "scoreboardPlayerPrefab", scp);
        Set(gm, "scoreboardContent", new GameObject("Scoreboard", typeof(RectTransform)).transform);
        gm.parcelPrefab = EngineHost.NewPrefab("Parcel", typeof(Rigidbody), typeof(CargoParcel));
        go.SetActive(true);
        Assert.True(new GameObject("NetworkManager").AddComponent<lobbyOverrides>().StartServer());
        var net = new GameObject("ServerCommands"); // the world's commands object (commands.cmds: world-wide Rpcs)
        net.tag = "network";
        NetworkServer.Spawn(net.AddComponent<commands>().gameObject);
        EngineHost.RunFrame();
        return gm;
    }

    // The ship prefab spawned on the server (its Awake's references), then its parts added as AirshipGenerator.AddPartToNodeDM does.
    static shipManager Ship(params GameObject[] parts)
    {
        var prefab = EngineHost.NewPrefab("airship", typeof(Rigidbody), typeof(shipProps), typeof(shipManager));
        var sm = prefab.GetComponent<shipManager>();
        sm.rb = prefab.GetComponent<Rigidbody>();
        sm.sProps = prefab.GetComponent<shipProps>();
        sm.sProps.blip = Child("blip", prefab.transform);
        var mat = new Material((Shader)null) { mainTexture = new Texture2D(1, 1) };
        mat.SetTexture("_SpecularTex", new Texture2D(1, 1));
        sm.partMaterials = Enumerable.Repeat(mat, 11).ToArray();
        sm.universalPartMaterial = mat;
        Set(sm, "mapMarkerPrefab", EngineHost.NewPrefab("mapMarker", typeof(SpriteRenderer)));
        var ship = UnityEngine.Object.Instantiate(prefab, new Vector3(0, 100, 0), Quaternion.identity).GetComponent<shipManager>();
        NetworkServer.Spawn(ship.gameObject);
        ship.sProps.parts = new shipPart[parts.Length];
        for (ushort i = 0; i < parts.Length; i++)
        {
            var sp = UnityEngine.Object.Instantiate(parts[i].GetComponent<cubeProps>().battlePF, ship.transform).GetComponent<shipPart>();
            sp.buildGO = parts[i]; sp.partNum = i; sp.sm = ship; sp.groupNum = -1;
            sp.props = new partProps { neighbors = new int[0] };
            ship.sProps.parts[i] = sp;
            sp.syncProps(ship);
            sp.initialize?.Invoke();
        }
        return ship;
    }

    [Fact]
    public void ShipCostIsRefusedWhenResourcesAreMissingAndOtherwiseChargedAndSaved()
    {
        var hull = Part(0, 100);
        var lines = Run(hull);
        QuestManager.qm.AddToStockpile(Haul(Cargo.wood, 100), QuestManager.StockpileTypes.itemsGained);
        var save = Save(0, 0, 0); // 300 wood, the first 150 free
        Assert.False(QuestManager.qm.CanAffordShip(save));
        Assert.Contains(lines, l => l.text == "Missing 50 Wood");
        Assert.Contains(lines, l => l.text == "Insufficient resources to build this ship");

        QuestManager.qm.AddToStockpile(Haul(Cargo.wood, 100), QuestManager.StockpileTypes.itemsGained);
        Assert.True(QuestManager.qm.CanAffordShip(save));

        // The server charges the captain for the ship it spawned (commands.ChargeCaptainForShips → RpcChargeCaptain).
        Expedition();
        var cmds = new GameObject("captain", typeof(commands)).GetComponent<commands>();
        NetworkServer.Spawn(cmds.gameObject);
        var shipGo = new GameObject("ship");
        shipGo.SetActive(false); // the charge reads only the built ship's cost (AirshipGenerator: parts' costs less the deduction)
        var sm = shipGo.AddComponent<shipManager>();
        sm.sProps = shipGo.AddComponent<shipProps>();
        sm.sProps.shipCost = buildPrefabs.bpf.GetShipCostFromSave(save);
        var charge = (IEnumerator)typeof(commands).GetMethod("ChargeCaptainForShips", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmds, new object[] { false, sm, null });
        while (charge.MoveNext()) { }
        Assert.Equal(50, Wood);

        EngineHost.Reset(); // next run on the same data folder: the charge was saved
        Run(hull);
        Assert.Equal(50, Wood);
        NoErrors();
    }

    // A captain as the player prefab is made, on a team, with the lobby player that joined (shares, difficulty).
    static playerHP Captain(int team)
    {
        var prefab = EngineHost.NewPrefab("Player", typeof(NetworkIdentity), typeof(CharacterController), typeof(playerHP), typeof(playercontrol), typeof(commands), typeof(playerInventory));
        prefab.GetComponent<NetworkIdentity>().localPlayerAuthority = true;
        var skele = EngineHost.NewPrefab("TPSkele", typeof(Animator), typeof(thirdPersonAnimationManager));
        skele.GetComponent<thirdPersonAnimationManager>().skeleton = skele.GetComponent<Animator>();
        skele.GetComponent<thirdPersonAnimationManager>().tools = new GameObject[0];
        var pc = prefab.GetComponent<playercontrol>();
        pc.cc = prefab.GetComponent<CharacterController>(); pc.TPSkele = skele;
        pc.hpModule = prefab.GetComponent<playerHP>(); pc.cmds = prefab.GetComponent<commands>(); pc.inventory = prefab.GetComponent<playerInventory>();
        pc.hpModule.pc = pc; pc.hpModule.hpMax = 100; pc.cmds.pc = pc;
        var p = UnityEngine.Object.Instantiate(prefab).GetComponent<playerHP>();
        NetworkServer.Spawn(p.gameObject);
        var solo = new GameObject("solo", typeof(commands)).GetComponent<commands>();
        solo.pc = p.pc;
        NetworkServer.Spawn(solo.gameObject);
        p.pc.cmds.onlyThisUser = solo;
        var lobby = new GameObject("lobby player");
        lobby.SetActive(false);
        var lpm = lobby.AddComponent<lobbyPlayerManager>();
        lpm.captainShares = 2; lpm.crewShares = 1; lpm.playerSelectedDifficulty = 0;
        p.pc.cmds.lpm = lpm;
        p.alias = "cap"; p.hp = 100; p.isCaptain = true;
        p.SetTeam(team, 0);
        GMData.GMDataScript.teamData[team].AddPlayerToTeam(p);
        return p;
    }

    [Fact]
    public void ExtractingTheHomeShipBanksItsPartsAndPadCargoButNoOtherShip()
    {
        var hull = Part(0, 100);
        var pad = Part(1, 10, typeof(CargoPad));
        var padPF = pad.GetComponent<cubeProps>().battlePF;
        var slots = Enumerable.Range(0, 4).Select(i => Child("slot" + i, padPF.transform)).ToArray();
        Set(padPF.GetComponent<CargoPad>(), "parcelsOnPad", slots);
        Set(padPF.GetComponent<CargoPad>(), "cargoCapacity", 4);
        var lines = Run(hull, pad);
        Expedition();
        var cap = Captain(1);
        var home = Ship(hull, hull, pad);
        var other = Ship(hull);
        home.team = 1; other.team = 2; // as AirshipGenerator sets them for their captains
        cap.pc.originalHomeShip = home;
        foreach (var c in new[] { Cargo.oil, Cargo.oil, Cargo.hdWood }) // parcels carried onto the pad
            cap.pc.cmds.CmdAddCargoToPad(home.gameObject, 2, CargoParcel.SpawnParcel(c, home.transform.position));
        Assert.Equal(3, home.sProps.loadedCargoCount);

        cap.pc.cmds.CmdExtractOnlyShip(other.gameObject);
        Assert.Contains(lines, l => l.text == "Ship is not your original homeship.");
        Assert.True(other.gameObject.activeSelf);
        Assert.Equal(0, Wood);

        cap.pc.cmds.CmdExtractOnlyShip(home.gameObject);
        Assert.False(home.gameObject.activeSelf); // despawned (destroyed after 5 s)
        Assert.Equal(210 - 150 + 90, Wood); // the parts' cost less the starter deduction, and a petrified wood parcel's 90 wood
        Assert.Equal(2 * 10, Oil);          // an oil parcel holds 10 oil
        var hauls = QuestManager.qm.cargoHauls;
        Assert.Equal(60, hauls.Single(h => h.reasonAddedToStockpile == QuestManager.StockpileTypes.partsGained).cargo.resources[Cargo.wood.CargoToIndex()]);
        var items = hauls.Single(h => h.reasonAddedToStockpile == QuestManager.StockpileTypes.itemsGained).cargo.resources;
        Assert.Equal(new[] { 20, 90 }, new[] { items[Cargo.oil.CargoToIndex()], items[Cargo.wood.CargoToIndex()] });

        Application.Quit(); // the haul is saved when the game quits, and is there next run
        EngineHost.Reset();
        Run(hull, pad);
        Assert.Equal(150, Wood);
        Assert.Equal(20, Oil);
        NoErrors();
    }

    [Fact]
    public void DestroyedPartsRefundHalfTheirCostUnlessTheCaptainPlaysOnHard()
    {
        var hull = Part(0, 100);
        Run(hull);
        Expedition();
        var cap = Captain(1);
        foreach (int difficulty in new[] { 0, 2 })
        {
            cap.pc.cmds.lpm.playerSelectedDifficulty = difficulty;
            var ship = Ship(hull, hull, hull, hull);
            ship.team = 1;
            cap.pc.originalHomeShip = ship;
            damageManager.DamagePart(ship.sProps.parts[0], 1000);
            damageManager.DamagePart(ship.sProps.parts[1], 1000);
            Assert.False(ship.sProps.parts[1].alive);
            cap.pc.cmds.CmdExtractOnlyShip(ship.gameObject);
        }
        Assert.Equal((200 + 100 - 150) + (200 - 150), Wood);
        NoErrors();
    }
}
