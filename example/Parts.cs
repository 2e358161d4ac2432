// The ship part prefabs as the game indexes them (buildPrefabs.prefabs = focus.obj, index = cubeProps.objID):
// the hangar piece (cubeProps, hitpoints, PartStatistics, a solid box on layer 8, a trigger box on layer 2 for
// overlap checks, a renderer, connection faces) and its battlePF (shipPart and the part's battle component).
// Built once as prefab assets; rebuilt on demand after EngineHost.Reset. No art: blank placeholders.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using static BuildPart;
using Cargo = CargoParcel.CargoItem;

public static class Parts
{
    public const int Hull = 0, Balloon = 1, Propeller = 2, Engine = 3, Cannon = 4, Helm = 5, RespawnPod = 6, HeavyCannon = 7, ToolCabinet = 8, SpyglassCabinet = 9, Teleporter = 10,
        Turret = 11, AutoTurret = 12, Door = 13, HealingStation = 14,
        Ladder = 15, DeployableLadder = 16, Ballast = 17, HardPoint = 18, TiltController = 19, PirateFlag = 20, ScrapBox = 21, Spotlight = 22;
    public const int Pad = 23, Tube = 24, Refinery = 25;
    public const int Tornado = 26;
    public const int Gatling = 27, RailGun = 28, HarpoonCannon = 29, Ram = 30, SmokeScreen = 31, DroneSwarm = 32, Gyro = 33, Sail = 34, DockingJoint = 35, JointEjector = 36, Wheel = 37, Capacitor = 38;
    public const int Mechalodon = 39;
    public const int ChargeCabinet = 40;
    public const int SiegeFort = 41;
    public const int SpiderBay = 42;

    static GameObject[] prefabs;
    public static GameObject[] Prefabs => prefabs != null && prefabs.All(p => p) ? prefabs : (prefabs = Scenes.LW.CompletePartPrefabs(Build()));

    // A scene object holding the part list as the scene's buildPrefabs (buildPrefabs.bpf), with its cargo tables.
    public static GameObject NewBuildPrefabs()
    {
        var go = new GameObject("BuildPrefabs");
        go.SetActive(false);
        var bpf = go.AddComponent<buildPrefabs>();
        bpf.prefabs = Prefabs;
        int n = CargoParcel.allCargoDatas.cargoDatas.Length;
        Set(bpf, "resourceStockpileCaps", Enumerable.Repeat(99999, n).ToArray());
        var deductions = new int[n];
        deductions[(int)Cargo.wood] = 200; // a starter ship's wood is free, so a new player can captain one
        Set(bpf, "resourceCostDeductions", deductions);
        var common = new[] { Cargo.wood, Cargo.aetherium, Cargo.cyprium, Cargo.nitranite, Cargo.oil };
        foreach (var f in new[] { "deliverableCargo", "rewardCargo", "cargoShipCargo", "smugglingCargo" }) Set(bpf, f, common);
        go.SetActive(true);
        return go;
    }

    static GameObject[] Build() => new[]
    {
        Part(Hull, "Hull Block", "Sturdy wooden block: the frame of a ship.", 200, 100, new[] { partTypes.structure }, typeof(shipPart), cost: 10),
        Part(Balloon, "Balloon", "Lifts 650 mass.", 150, 60, new[] { partTypes.lift }, typeof(balloon), cost: 20, p => { p.isBalloon = true; p.thrust = 6500; p.thrustOffset = Vector3.up; }),
        Part(Propeller, "Propeller", "Pushes the ship forward.", 100, 50, new[] { partTypes.propulsion }, typeof(propellor), cost: 15, p => { p.thrust = 1500; p.drawType = DrawType.movement; p.pressureDraw = 10; }),
        Part(Engine, "Engine", "Generates pressure for propellers and weapons.", 150, 100, new[] { partTypes.engine }, typeof(engine), cost: 25, p => { p.pressure = 100; p.ttType = cubeProps.tooltipType.BasicG; }),
        Part(Cannon, "Cannon", "Fires heavy shot. Weapon group 1-4.", 120, 80, new[] { partTypes.weapon }, typeof(fixedCannon), cost: 30, p => { p.firepower = 100; p.pressureDraw = 20; p.drawType = DrawType.weapon; p.groupable = true; p.ttType = cubeProps.tooltipType.WeaponGroup; p.firepowerIncentives = Incentives(20, 40); }),
        Part(Helm, "Helm", "The control station the captain steers from.", 100, 50, new[] { partTypes.control }, typeof(controlStation), cost: 15, p => p.controlStation = true),
        Part(RespawnPod, "Respawn Chamber", "The crew respawn here.", 100, 80, new[] { partTypes.structure }, typeof(reconPod), cost: 20, p => p.reconPod = true),
        Part(HeavyCannon, "Heavy Cannon", "Fires heavier shot. Unlocked by the research Heavy Weaponry.", 200, 150, new[] { partTypes.weapon }, typeof(fixedCannon), cost: 45, p => { p.firepower = 200; p.pressureDraw = 35; p.drawType = DrawType.weapon; p.groupable = true; p.ttType = cubeProps.tooltipType.WeaponGroup; p.unlocksWithChallenge = QuestManager.Challenge.rsHeavyWp; p.firepowerIncentives = Incentives(40, 80); }),
        Part(ToolCabinet, "Tool Cabinet", "Holds three revolvers for the crew (E: take or return one).", 100, 40, new[] { partTypes.structure }, typeof(toolCabinent), cost: 10),
        Part(SpyglassCabinet, "Spyglass Cabinet", "Holds three spyglasses for the crew (E: take or return one).", 100, 40, new[] { partTypes.structure }, typeof(toolCabinent), cost: 10),
        Part(Teleporter, "Teleporter", "A fort's teleportation node: forts only, one per fort.", 150, 100, new[] { partTypes.structure }, typeof(shipPart), cost: 40, p => { p.fortsOnly = true; p.showIfNotFort = true; p.teleporter = true; }, typeof(CastleTeleporter)),
        Part(Turret, "Turret", "A gunner's turret: Hold E to man it, aim with the mouse, fire, reload, E to leave.", 150, 90, new[] { partTypes.weapon }, typeof(turret), cost: 40, p => { p.firepower = 80; p.pressureDraw = 10; p.drawType = DrawType.weapon; }, typeof(TurretActivatable)),
        Part(AutoTurret, "Auto Turret", "A turret with its own targetting brain: E toggles auto targetting.", 150, 100, new[] { partTypes.weapon }, typeof(turret), cost: 50, p => { p.firepower = 80; p.pressureDraw = 15; p.drawType = DrawType.weapon; }, typeof(TurretController)),
        Part(Door, "Door", "Opens for its crew and allies.", 150, 40, new[] { partTypes.structure }, typeof(Door), cost: 10),
        Part(HealingStation, "Healing Station", "Heals the crewman who uses it.", 100, 50, new[] { partTypes.structure }, typeof(HealingStation), cost: 25),
        Part(Ladder, "Ladder", "Climb it to reach the decks above.", 80, 20, new[] { partTypes.ladder }, typeof(ladder), cost: 5),
        Part(DeployableLadder, "Deployable Ladder", "E lowers its rungs over the side, or raises them.", 80, 30, new[] { partTypes.ladder }, typeof(deployableLadder), cost: 10),
        Part(Ballast, "Ballast", "Pushes the ship up while its weapon group is on.", 150, 80, new[] { partTypes.ballast }, typeof(ballast), cost: 20, p => { p.thrust = 3000; p.pressureDraw = 15; p.drawType = DrawType.utility; p.groupable = true; p.ttType = cubeProps.tooltipType.WeaponGroup; }),
        Part(HardPoint, "Hard Point", "Armour: lends its hitpoints to the parts around it.", 400, 150, new[] { partTypes.armor }, typeof(HardPoint), cost: 20),
        Part(TiltController, "Tilt Controller", "Lets the pilot tilt the ship while its weapon group is on.", 100, 50, new[] { partTypes.structure }, typeof(ShipTiltController), cost: 15, p => { p.pressureDraw = 10; p.drawType = DrawType.utility; p.groupable = true; p.ttType = cubeProps.tooltipType.WeaponGroup; }),
        Part(PirateFlag, "Pirate Flag", "Flies the black flag: a bounty on the ship after a minute.", 60, 10, new[] { partTypes.flag }, typeof(PirateFlag), cost: 5),
        Part(ScrapBox, "Scrap Box", "Stores scrap for repairs: tap E to take, hold E to deposit.", 100, 40, new[] { partTypes.structure }, typeof(scrapBox), cost: 10),
        Part(Spotlight, "Spotlight", "E switches the light on or off.", 80, 30, new[] { partTypes.light }, typeof(TurnableSpotlight), cost: 10, p => p.drawType = DrawType.utility, typeof(SpotlightTrigger)),
        Part(Pad, "Cargo Pad", "Holds 32 parcels. E: store the parcel carried, hold E: take one.", 100, 40, new[] { partTypes.structure }, typeof(CargoPad), cost: 20, p => p.cargoCapacity = 32),
        Part(Tube, "Cargo Tube", "Links cargo pads: E stores a parcel in them, hold E takes one.", 80, 20, new[] { partTypes.structure }, typeof(CargoTube), cost: 10),
        Part(Refinery, "Resource Refinery", "Refines raw wood into petrified wood. Hold E: add a parcel, E: take the refined one.", 150, 120, new[] { partTypes.structure }, typeof(ResourceRefiner), cost: 40, p => { p.pressureDraw = 10; p.drawType = DrawType.movement; }),
        Part(Tornado, "Tornado", "A whirlwind on the sea: spins, lifts and draws in the ships near its funnel. The world's own, not for building.", 1000, 10, new[] { partTypes.structure }, typeof(TornadoDriver), cost: 0, p => p.hideFromSelection = true),
        Part(Gatling, "Gatling", "Spins up and fires a stream of bullets. Weapon group 1-4.", 120, 80, new[] { partTypes.weapon }, typeof(fixedGatling), cost: 35, Weapon(60, 15)),
        Part(RailGun, "Rail Gun", "Charges, then fires a beam through everything in its line. Weapon group 1-4.", 150, 120, new[] { partTypes.weapon }, typeof(railGun), cost: 45, p => { Weapon(150, 30)(p); p.groupNum = 0; }), // comes in weapon group 1: its firing sound is its group's
        Part(HarpoonCannon, "Harpoon Cannon", "Fires a harpoon on a cord that pulls its target in. Weapon group 1-4.", 120, 80, new[] { partTypes.weapon }, typeof(fixedCannon), cost: 30, Weapon(20, 20)),
        Part(Ram, "Ram", "Damages what the ship drives into.", 300, 150, new[] { partTypes.armor }, typeof(Ram), cost: 20),
        Part(SmokeScreen, "Smoke Screen", "Its weapon group on: the engines it is bound to pour smoke (a minute to recharge).", 100, 50, new[] { partTypes.weapon }, typeof(SmokeScreen), cost: 20, Weapon(0, 20)),
        Part(DroneSwarm, "Drone Swarm", "Launches its three drones at an enemy ship ahead: they circle it and beam its engine. Weapon group 1-4.", 150, 100, new[] { partTypes.weapon }, typeof(DroneSwarm), cost: 45, Weapon(80, 20)),
        Part(Gyro, "Gyro", "E stabilises the turret on it against the ship's roll.", 100, 40, new[] { partTypes.structure }, typeof(TurretStabilizer), cost: 15),
        Part(Sail, "Sail", "Catches the wind: E turns it.", 80, 20, new[] { partTypes.propulsion }, typeof(Sail), cost: 10, p => p.drawType = DrawType.utility),
        Part(DockingJoint, "Docking Joint", "Couples to another ship's docking joint it touches.", 150, 60, new[] { partTypes.structure }, typeof(JointLinker), cost: 15),
        Part(JointEjector, "Joint Ejector", "E lets go of the docked ships.", 80, 30, new[] { partTypes.structure }, typeof(JointEjector), cost: 10),
        Part(Wheel, "Wheel", "Drives the ship on the ground.", 150, 60, new[] { partTypes.wheel }, typeof(ShipWheel), cost: 15, p => { p.pressureDraw = 10; p.drawType = DrawType.movement; }),
        Part(Capacitor, "Capacitor", "Stores the engines' spare pressure, gives it back when they fall short.", 100, 60, new[] { partTypes.pressureWell }, typeof(Capacitor), cost: 20),
        Part(Mechalodon, "Mechalodon", "The sea monster's body: summoned, never built.", 2000, 3000, new[] { partTypes.structure }, typeof(SharkManager), cost: 0, p => p.hideFromSelection = true),
        Part(ChargeCabinet, "Charge Cabinet", "Holds three boarding charges for the crew (E: take or return one): Mouse0 plants one on the part ahead.", 100, 40, new[] { partTypes.structure }, typeof(toolCabinent), cost: 10),
        Part(SiegeFort, "Siege Starter", "The siege fort's sign: E starts the next wave of the siege. The world's own, not for building.", 500, 100, new[] { partTypes.structure }, typeof(SiegeStarter), cost: 0, p => p.hideFromSelection = true),
        Part(SpiderBay, "Spider Mech", "A walking spider mech with a cannon, docked in its bay: E mounts it, WASD walks, Space jumps, Mouse0 fires, E dismounts.", 300, 100, new[] { partTypes.structure }, typeof(SubVehicleDock), cost: 40),
    };

    // A weapon of a weapon group: its firepower and pressure draw.
    static Action<cubeProps> Weapon(int firepower, int draw) => p => { p.firepower = firepower; p.pressureDraw = draw; p.drawType = DrawType.weapon; p.groupable = true; p.ttType = cubeProps.tooltipType.WeaponGroup; };

    static GameObject Part(int id, string name, string description, int hp, float mass, partTypes[] types, Type battle, int cost, Action<cubeProps> setup = null, params Type[] more)
    {
        var go = EngineHost.NewPrefab(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider), typeof(hitpoints), typeof(PartStatistics), typeof(cubeProps));
        go.layer = 8;
        go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        var trigger = EngineHost.NewPrefab("Overlap", typeof(BoxCollider));
        trigger.layer = 2;
        trigger.GetComponent<BoxCollider>().isTrigger = true;
        trigger.GetComponent<BoxCollider>().size = Vector3.one * 0.8f;
        trigger.transform.SetParent(go.transform, false);
        var faces = EngineHost.NewPrefab("ConnectionFaces");
        faces.transform.SetParent(go.transform, false);

        var ps = go.GetComponent<PartStatistics>();
        ps.statNames = new[] { "#hp", "#ma", "Description" };
        ps.statValues = new[] { "", "", description };

        var cp = go.GetComponent<cubeProps>();
        cp.ps = ps; cp.cubeName = name; cp.sortName = name; cp.objID = id; cp.maxHp = hp; cp.mass = mass;
        cp.partType = types; cp.drawType = DrawType.movement; cp.handScale = 1; cp.groupNum = -1;
        cp.partCost = new cubeProps.PartCost(Cargo.wood, cost);
        cp.connections = Enumerable.Range(0, 6).Select(d => new cubeProps.PartConnection(Vector3Int.zero, Dir(d), 1)).ToArray();
        cp.brothers = new System.Collections.Generic.List<Vector3>();
        cp.connectionFaces = faces;
        cp.sortCatagories = new PartCategories[0];
        setup?.Invoke(cp);

        var pf = EngineHost.NewPrefab(name + " (battle)", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider), typeof(shipPart));
        pf.layer = 8; // as the hangar piece: the game's ray masks for parts (projectiles, gaze, blasts) hold it, its terrain probes (layer 0) do not
        pf.GetComponent<shipPart>().hp = hp;
        pf.GetComponent<shipPart>().debris = EngineHost.NewPrefab(name + " (debris)", typeof(MeshFilter), typeof(MeshRenderer), typeof(Rigidbody)); // the wreck a destroyed part drops (2 s)
        if (battle != typeof(shipPart)) pf.AddComponent(battle);
        foreach (var t in more) pf.AddComponent(t);
        cp.battlePF = pf;
        return go;
    }

    // A cannon's firepower incentives (the game's provider assets): firepower not counted against the ship when it is
    // the only cannon, or when it pairs with a cannon facing the opposite broadside (a cannon fires along its -z).
    static FPIProvider[] Incentives(int single, int paired)
    {
        var one = ScriptableObject.CreateInstance<FPISingleCannonProvider>();
        Set(one, "value", single); Set(one, "tag", "cannon");
        one.description = $"<b>Single Cannon</b>: the ship's only cannon counts {single / 10} less firepower.";
        var pair = ScriptableObject.CreateInstance<FPIPairedCannonProvider>();
        Set(pair, "value", paired); Set(pair, "tag", "broadside"); Set(pair, "localForward", new Vector3(0, 0, -1));
        pair.description = $"<b>Paired Broadsides</b>: facing a side, opposite another cannon facing the other side, it counts {paired / 10} less firepower.";
        return new FPIProvider[] { one, pair };
    }

    static Vector3Int Dir(int d) => d switch { 0 => Vector3Int.right, 1 => Vector3Int.up, 2 => new Vector3Int(0, 0, 1), 3 => Vector3Int.left, 4 => Vector3Int.down, _ => new Vector3Int(0, 0, -1) };

    // Sets a serialized field (public or [SerializeField] private) as the scene file would.
    public static void Set(object target, string field, object value)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) { f.SetValue(target, value); return; }
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
