using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Ship designs from the hangar to the lobby's check, and the cannons they carry firing in the world.
public static class ShipDesignAndWeaponTests
{
// A pilot's broadside: the helm's fire input → shipManager (weapon group active) → fixedCannon fires its projectile →
// the projectile's raycast hits a part → commands.DamagePartsWithProjectile / DamageManyParts (PvP rules) → part hp.
// Host, ships and parts wired as the world scene and AirshipGenerator do it (TestWorld).
public class CannonFire : TestWorld
{
    readonly playercontrol pc;

    public CannonFire()
    {
        pc = HostWorld(1);
        pc.cmds.pc = pc; // its commands belong to it, as on the player prefab
    }

    // A forward-firing cannon in weapon group 0 (port): barrel pointing back (shots leave along -barrel.forward), one
    // 40-damage shot that flies straight at 200 m/s; the muzzle clear of the cannon's own box.
    static GameObject CannonPrefab()
    {
        var prefab = PartPrefab<fixedCannon>("{\"playSelfAudio\":true}", 100, 0, typeof(AudioSource), typeof(Animator));
        var fc = prefab.GetComponent<fixedCannon>();
        Set(fc, "a", prefab.GetComponent<Animator>());
        fc.barrel = Child(prefab, "barrel");
        fc.barrel.transform.localRotation = Quaternion.Euler(0, 180, 0);
        fc.projSpawnPosition = Child(prefab, "muzzle").transform;
        fc.projSpawnPosition.localPosition = new Vector3(0, 0, 1.5f);
        var shot = Child(prefab, "shot", typeof(projectile)).GetComponent<projectile>();
        JsonUtility.FromJsonOverwrite("{\"speed\":200,\"lifeTime\":2,\"damage\":40,\"drop\":0,\"superShortRangeNerf\":false}", shot);
        shot.damageFalloff = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
        shot.c = fc;
        fc.pArray = new[] { shot };
        return prefab;
    }

    // The local player at the attacker's helm holding the port guns' trigger, the target 30 m ahead; returns the part hit
    // and one beside it out of the line of fire.
    (shipPart hit, shipPart beside) Broadside(int targetTeam, float x = 0)
    {
        var attacker = Ship(new Vector3(x, 100, 0), 1, pc.hpModule.team);
        var target = Ship(new Vector3(x, 100, 30), 2, targetTeam);
        attacker.rb.isKinematic = target.rb.isKinematic = true; // holding still: only the shot moves
        var block = PartPrefab<Transform>();
        var hit = AddPart(target, block, 0, Vector3.zero);
        var beside = AddPart(target, block, 1, new Vector3(5, 0, 0));
        AddPart(attacker, CannonPrefab(), 0, Vector3.zero, groupNum: 0);
        attacker.MarkDone(); target.MarkDone();
        attacker.pressureMax = target.pressureMax = 1000;
        attacker.pilot = pc.gameObject;
        attacker.playerInputFirePort = true;
        EngineHost.RunFrames(60);
        return (hit, beside);
    }

    [Fact]
    public void PilotsCannonShotDamagesTheEnemyPartItHits()
    {
        var (hit, beside) = Broadside(GMData.GMDataScript.teamData.Length - 1); // the AI team: always fair game
        Assert.Equal(60, hit.hp);
        Assert.Equal(100, beside.hp);
    }

    [Fact]
    public void ShotAtAnotherCrewsShipHurtsOnlyWhenBothCrewsAllowPvP()
    {
        Assert.Equal(100, Broadside(2).hit.hp);
        pc.cmds.RpcSetTeamPVPState(1, true);
        pc.cmds.RpcSetTeamPVPState(2, true);
        Assert.Equal(60, Broadside(2, x: 100).hit.hp);
    }
}

// The hangar's garage (with its builder, focus, and the co-build manager) wired as the hangar scene does, with the part
// list as buildPrefabs holds it: a design is placed the way a save is loaded (AirshipGenerator.FileToHangar), saved by
// the garage's Save (BinaryFormatter .ship under persistentDataPath) and loaded back by its Load (garage.HardLoad).
// The start's save browser has no Load button (TileSelector.LoadActiveTile) yet: this keeps its own wiring until it has.
// The buttons' handlers are called as their onClick does; no frames run while in the hangar (its per-frame builder,
// focus/garage Update, is another job).
public class Hangar : TestWorld
{
    const int Hull = 0, Balloon = 1, Engine = 2, Cannon = 3, Helm = 4, RespawnPod = 5;
    readonly garage g;

    public Hangar()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        var bpf = new GameObject("BuildPrefabs");
        bpf.SetActive(false);
        bpf.AddComponent<buildPrefabs>().prefabs = new[] {
            Part(Hull, "Hull Block", 100, typeof(shipPart)),
            Part(Balloon, "Balloon", 60, typeof(balloon), cp => { cp.isBalloon = true; cp.thrust = 6500; cp.partType = new[] { BuildPart.partTypes.lift }; }),
            Part(Engine, "Engine", 100, typeof(engine), cp => { cp.pressure = 100; cp.partType = new[] { BuildPart.partTypes.engine }; }),
            Part(Cannon, "Cannon", 80, typeof(fixedCannon), cp => { cp.firepower = 100; cp.groupable = true; cp.drawType = BuildPart.DrawType.weapon; cp.partType = new[] { BuildPart.partTypes.weapon }; }),
            Part(Helm, "Helm", 50, typeof(controlStation), cp => { cp.controlStation = true; cp.partType = new[] { BuildPart.partTypes.control }; }),
            Part(RespawnPod, "Respawn Chamber", 80, typeof(reconPod), cp => cp.reconPod = true) };
        bpf.SetActive(true);

        // The meta-progress manager only as far as saving reads it (the ship-swap browser to refresh).
        var qmGo = new GameObject("QuestManager");
        qmGo.SetActive(false);
        QuestManager.qm = qmGo.AddComponent<QuestManager>();
        QuestManager.qm.shipSwapMenu = UI("ShipSwap", qmGo);
        QuestManager.qm.shipSwapMenu.AddComponent<TileSelector>();

        var garageGo = new GameObject("Garage");
        garageGo.SetActive(false);
        g = garageGo.AddComponent<garage>();
        var mbm = garageGo.AddComponent<MultiBuildManager>();
        var camGo = new GameObject("Main Camera");
        camGo.SetActive(false);
        var fc = camGo.AddComponent<focus>();
        fc.bpfPrefab = bpf; fc.HUD = UI("HUD", null);
        Set(fc, "garageFunctions", g); fc.mbm = mbm;
        var button = EngineHost.NewPrefab("PartButton", typeof(RectTransform), typeof(Button), typeof(TextMeshProUGUI), typeof(UICustomButton));
        button.GetComponent<UICustomButton>().text1 = button.GetComponent<TextMeshProUGUI>();
        button.GetComponent<UICustomButton>().button = button.GetComponent<Button>();
        var cd = UI("Depot", null, typeof(cubeDepot)).GetComponent<cubeDepot>();
        Set(cd, "buttonPrefab", button); Set(cd, "buttonParent", UI("Parts", cd.gameObject).transform);
        Set(mbm, "foc", fc); Set(mbm, "g", g); Set(mbm, "disconnectButton", UI("Disconnect", null));
        foreach (var size in new[] { "light", "medium", "heavy" })
            foreach (var k in new[] { "Lift", "Mass", "Fp", "NextFp" })
                Set(g, size + "Meter" + k, UI(size + k, garageGo).GetComponent<RectTransform>());
        foreach (var t in new[] { "partCountHUDText", "partCountText", "firepowerText" }) Set(g, t, UI(t, garageGo, typeof(Text)).GetComponent<Text>());
        foreach (var t in new[] { "armorDisp", "massDisp", "costDisp", "partNameDisp", "partCountDisp" }) Set(g, t, UI(t, garageGo, typeof(Text)));
        foreach (var t in new[] { "XCOM", "YCOM", "ZCOM" }) Set(g, t, UI(t, garageGo));
        var warnings = Enumerable.Range(0, 12).Select(i => UI("Warning" + i, garageGo)).ToArray();
        foreach (var w in warnings) w.SetActive(false);
        Set(g, "warnings", warnings);
        Set(g, "warningScaleOverTime", new AnimationCurve(new Keyframe(0, 1), new Keyframe(5, 1)));
        Set(g, "vlg", UI("Warnings", garageGo).GetComponent<RectTransform>());
        Set(g, "CoLMarker", UI("CoL", garageGo).transform);
        Set(g, "nameSaver", UI("ShipName", garageGo, typeof(InputField)));
        g.fc = fc; g.cd = cd; Set(g, "groupCt", 4); Set(g, "fpMult", 1f);
        garageGo.SetActive(true);
        fc.gameObject.SetActive(true);
        g.dismantle(true, false); // an empty hangar, as the Dismantle button leaves it
    }

    static GameObject UI(string name, GameObject parent, params Type[] types) => TestWorld.UI(name, parent ? parent.transform : null, types);

    // A part as buildPrefabs lists it: the hangar piece (cubeProps) and its battle prefab.
    static GameObject Part(int id, string name, float mass, Type battle, Action<cubeProps> setup = null)
    {
        var go = EngineHost.NewPrefab(name, typeof(BoxCollider), typeof(hitpoints), typeof(cubeProps));
        var cp = go.GetComponent<cubeProps>();
        cp.cubeName = name; cp.objID = id; cp.mass = mass; cp.maxHp = 100; cp.groupNum = -1;
        cp.partType = new[] { BuildPart.partTypes.structure };
        cp.connections = new[] { Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) }
            .Select(d => new cubeProps.PartConnection(Vector3Int.zero, d, 1)).ToArray();
        cp.brothers = new System.Collections.Generic.List<Vector3>();
        cp.connectionFaces = EngineHost.NewPrefab("ConnectionFaces");
        cp.connectionFaces.transform.SetParent(go.transform, false);
        cp.partCost = new cubeProps.PartCost(CargoParcel.CargoItem.wood, 10);
        setup?.Invoke(cp);
        cp.battlePF = EngineHost.NewPrefab(name + " (battle)", typeof(BoxCollider), typeof(shipPart), battle);
        return go;
    }

    // A design as the garage saves it: (part, x, y, z, weapon group) on the 49-cell grid.
    static SaveData3 Design(params (int id, int x, int y, int z, int group)[] parts) => new SaveData3
    {
        version = 1, objID = parts.Select(p => p.id).ToArray(), rot = new byte[parts.Length],
        posx = parts.Select(p => (byte)p.x).ToArray(), posy = parts.Select(p => (byte)p.y).ToArray(), posz = parts.Select(p => (byte)p.z).ToArray(),
        savedWeaponGroups = parts.Select(p => (sbyte)p.group).ToArray(),
    };

    // Hull, respawn chamber, helm and a balloon on a column; an engine and a cannon (port group) beside: 470 mass, 650 lift.
    static SaveData3 Skiff() => Design((Hull, 24, 0, 24, -1), (RespawnPod, 24, 1, 24, -1), (Helm, 24, 2, 24, -1), (Balloon, 24, 3, 24, -1),
        (Engine, 24, 0, 25, -1), (Cannon, 24, 1, 25, 0));

    string[] Layout() => g.partsThatExist.Select(cp => $"{cp.objID}@{cp.transform.position} g{cp.groupNum}").OrderBy(s => s).ToArray();

    [Fact]
    public void ShipSavedInTheHangarLoadsBackPartForPart()
    {
        AirshipGenerator.FileToHangar(Skiff(), g);
        var built = Layout();
        float mass = g.totalMass;
        g.SetSaveName("Skiff");
        g.hardSave(false);
        Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Skiff.ship")));

        g.ButtonDismante();
        Assert.Empty(g.partsThatExist);
        g.loadName = "Skiff";
        Assert.NotNull(g.HardLoad());
        Assert.Equal(built, Layout());
        Assert.Equal(mass, g.totalMass);
        Assert.Single(g.weaponGroups[0]);
        Assert.Equal("Skiff", g.saveName);
    }
}
}

// The hangar's design rules and the lobby's check of a captain's ship, from the start: parts placed with its commands.
public class DesignRules : EngineTest
{
    const string Lobby = "LobbyCanvas/DMManager/Lobby/";

    // Each part on top of the last (the gaze lands on the top of the stack).
    static void Stack(string part, int count = 1)
    {
        Do("key Tab", "click Canvas/PartMenus/PartsMenu/Depot/Parts/" + part, "key Tab");
        for (int i = 0; i < count; i++) Do("key Mouse0");
    }

    static bool Warned(int i) => garage.garageObj.warnings[i].activeSelf;

    [Fact]
    public void HangarWarnsOfTooMuchLiftAndTooManyHelms()
    {
        StartGame();
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key DownArrow down", "frames 600", "key DownArrow up", "key Mouse0"); // a hull block
        Stack("Balloon"); // 650 lift for 160 mass: over 1.5x
        Assert.True(Warned(1));
        Assert.False(Warned(5));
        Stack("Helm", 4);
        Assert.True(Warned(5)); // more than 3 control stations
        Assert.True(garage.garageObj.CheckForViolations());
        NoErrors();
    }

    // The lobby server checks a captain's ship again (DMTeamManager.SwapShip → AirshipGenerator.IndependentVerification) against
    // the server's rules and the map's; refusals go to the chat. (The start's maps allow landships: no lift rule.)
    [Fact]
    public void LobbyRefusesAShipWithMorePartsThanTheServerAllows()
    {
        StartGame();
        Do("click Canvas/Splash/Multiplayer", "frames 60", "click " + Lobby + "Main/Multiplayer/Host", "frames 60",
           "click " + Lobby + "Roles/Ships/ShipBlock(Clone)/TakeCaptain", "frames 60");
        DMTeamManager.DMTM.serverInfo.maxPartCount = 5; // the host's rule (ServerSettings.txt)
        Do("click " + Lobby + "Captain/UseExampleShip", "frames 120");
        Assert.Contains("Verification Failed: Ship has more than 5 parts.", ChatLines());
        Assert.True(DMTeamManager.DMTM.ExpeditionMenus[2].activeSelf); // still choosing a ship
    }
}
