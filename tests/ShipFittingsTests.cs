using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

// Fittings a crew uses on its ship (the activate key on a part: Activatable.TryActivate) and the turrets it mans.
public static class ShipFittingsTests
{
// A door on a crew's ship.
public class Doors : TestWorld
{
    [Fact]
    public void ShipDoorOpensForItsCrewAndAlliesAndStaysShutForAnEnemy()
    {
        var crewman = HostWorld(1);
        crewman.cmds.pc = crewman;
        var ship = Ship(new Vector3(0, 100, 0), 1, team: 1);
        var prefab = PartPrefab<Door>(extra: new[] { typeof(Animator) });
        Set(prefab.GetComponent<Door>(), "a", prefab.GetComponent<Animator>());
        var door = AddPart(ship, prefab, 0, Vector3.zero).GetComponent<Door>();
        var stranger = new GameObject("stranger"); // of another crew, as far as the door reads it
        stranger.SetActive(false);
        var other = stranger.AddComponent<playercontrol>();
        other.hpModule = stranger.AddComponent<playerHP>();
        other.hpModule.SetTeam(2, 0);
        other.cmds = crewman.cmds; // one host: the commands only carry the door state
        float Open() => door.a.GetFloat("active"); // the door's animation: -1 shut, 1 open, 1.5 s a unit

        door.TryActivate(other);
        EngineHost.RunFrames(120);
        Assert.Equal(-1, Open());
        Assert.Equal("Open", door.GetNote()); // as its own crew sees it

        door.TryActivate(crewman);
        EngineHost.RunFrames(90);
        Assert.InRange(Open(), -0.05f, 0.05f); // half way after 1.5 s
        EngineHost.RunFrames(100);
        Assert.Equal(1, Open());
        Assert.Equal("Close", door.GetNote());
        door.TryActivate(crewman);
        EngineHost.RunFrames(200);
        Assert.Equal(-1, Open());

        var teams = GMData.GMDataScript.teamData;
        teams[1].AddAlly(2);
        door.TryActivate(other);
        EngineHost.RunFrames(10);
        Assert.False(door.isActive); // an ally only when both crews call each other allies
        teams[2].AddAlly(1);
        door.TryActivate(other);
        EngineHost.RunFrames(200);
        Assert.True(door.isActive);
        playercontrol.localPC = other;
        Assert.Equal("Locked", door.GetNote()); // the ally may use it; only its own crew sees its state
    }
}

// The local player (the host's own) aboard its crew's ship: the healing station; a turret: the gunner's seat (turret,
// TurretActivatable), its gun (fixedCannon in slave mode, SMDrainMag / SMReload on its animator) and the auto-targetting
// box (TurretController) that seats an AI gunner.
public class Aboard : TestWorld, IDisposable
{
    readonly InputActionAsset input;
    readonly playercontrol pc;
    readonly shipManager ship;

    public Aboard()
    {
        input = InputRelay();
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        Chat();
        var hud = Hud();
        var gm = Match();
        gm.ceilingStart = 500; // the world's sky and sea, over open sea (as HostWorld has them)
        gm.waterBase = new GameObject("water").AddComponent<UnityStandardAssets.Water.WaterBase>();
        var cells = EngineHost.NewPrefab("CellManager", typeof(CellManager)).GetComponent<CellManager>();
        cells.mapSize = 0;
        cells.cellSize = 1000;
        Object.Instantiate(cells);
        var net = new GameObject("NetworkCommands", typeof(commands)) { tag = "network" }; // the world's own commands (commands.cmds)
        NetworkServer.Spawn(net);
        var hp = Player(1, true, "Gunner");
        hp.pc.cmds.onlyThisUser.gameObject.AddComponent<NetworkIdentitySolo>();
        pc = playercontrol.localPC = hp.pc;
        EngineHost.RunFrame(); // started before it is the host's own: the local player's Start (HUD, camera) is another job
        Set(NetworkManager.singleton, "swappedMessages", true); // the lobby's scene-change hook, set when it was the lobby
        NetworkManager.singleton.StartClient(); // the host's own client: its player becomes the local player (lobbyOverrides)
        Assert.True(pc.isLocalPlayer);
        pc.enabled = false; // walking about is another job
        // what the local player's Start sets up: the camera rig (camera, brain, first-person arms) under the player
        var cam = new GameObject("PlayerCamera");
        cam.SetActive(false);
        cam.transform.SetParent(pc.transform, false);
        pc.camCon = cam.AddComponent<cameraControl>();
        pc.camCon.cam = cam.AddComponent<Camera>();
        Set(pc.camCon, "fpCam", pc.camCon.cam);
        pc.camCon.sensitivity = 1;
        pc.brain = cam.AddComponent<playerBrain>();
        pc.fpam = cam.AddComponent<animationManager>();
        pc.anim = pc.fpam.a = cam.AddComponent<Animator>();
        foreach (var b in cam.GetComponents<MonoBehaviour>()) b.enabled = false; // looking around and using parts: other jobs
        cam.SetActive(true);
        pc.cam = cam;
        Set(pc.inventory, "am", pc.fpam);
        pc.cmds.positionSync = pc.gameObject.AddComponent<syncPlayerPos>();
        var ch = new GameObject("Crosshair", typeof(RectTransform));
        ch.SetActive(false);
        var chm = ch.AddComponent<CrosshairManager>();
        chm.actText = UI("Note", ch.transform, typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
        chm.dot = UI("Dot", ch.transform); chm.lPivot = UI("LPivot", ch.transform).GetComponent<RectTransform>(); chm.rPivot = UI("RPivot", ch.transform).GetComponent<RectTransform>();
        chm.enabled = false; // its drawing is another job
        ch.SetActive(true);
        hud.huds = UI_HUDManager.HudState.hud; // in the game, not in a menu
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        ship = Ship(new Vector3(0, 100, 0), 2, team: 1);
        ship.rb.isKinematic = true;
        ship.pressureMax = 1000; // its boilers: turrets turn at the ship's efficiency
        EngineHost.RunFrame();
        errors.Clear();
    }

    public new void Dispose() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; base.Dispose(); } // the cursor outlives a reset

    void Press(UniversalControl c, float v) => input.FindAction(c.ToString()).SetValue(v);

    // The gun's animator controller: states "idle", "fire" (SMDrainMag: one round), "reload" (SMReload: a full magazine of 2).
    static RuntimeAnimatorController GunController()
    {
        var reload = ScriptableObject.CreateInstance<SMReload>();
        Set(reload, "magSize", 2);
        return new RuntimeAnimatorController { states = {
            new RuntimeAnimatorController.State { name = "idle", tag = "idle" },
            new RuntimeAnimatorController.State { name = "fire", behaviours = { ScriptableObject.CreateInstance<SMDrainMag>() } },
            new RuntimeAnimatorController.State { name = "reload", tag = "reloading", behaviours = { reload } } } };
    }

    // The controller's transitions (the stand-in animator has states only, so the test takes them after a frame): Fire → "fire"
    // → "idle", or "reload" when the magazine is empty; EarlyReload → "reload"; "reload" → "idle".
    static void Transitions(Animator a)
    {
        bool reloading = a.GetCurrentAnimatorStateInfo(0).tagHash == Animator.StringToHash("reloading");
        if (a.GetBool("Fire")) { a.ResetTrigger("Fire"); a.Play("fire"); a.Play(a.GetInteger("Magazine") > 0 ? "idle" : "reload"); }
        else if (a.GetBool("EarlyReload")) { a.ResetTrigger("EarlyReload"); a.Play("reload"); }
        else if (reloading) a.Play("idle");
    }

    // A turret: swivel → ring → gun (barrel pointing back: shots leave along the ring's forward), the seat, the head position.
    // Used (the activate key) through a gunner's seat (TurretActivatable) or an auto-targetting box (TurretController).
    shipPart Turret(ushort partNum, Type use)
    {
        var prefab = PartPrefab<turret>(extra: new[] { use });
        var t = prefab.GetComponent<turret>();
        Set(t, "showPlayerModel", false);
        t.swivel = Child(prefab, "swivel");
        t.ring = Child(t.swivel, "ring");
        t.headPostion = Child(t.ring, "head").transform;
        t.pilotDummy = Child(prefab, "seat");
        t.hAngleMax = 90; t.vAngleMaxUpper = 45; t.vAngleMaxLower = -20; t.turnSpeed = 2; t.reloadable = true;
        var gun = Child(t.ring, "gun", typeof(Animator), typeof(AudioSource));
        t.g1 = gun.AddComponent<fixedCannon>();
        t.g1.slaveMode = true; t.g1.master = t; t.g1.sp = prefab.GetComponent<shipPart>();
        Set(t.g1, "a", gun.GetComponent<Animator>());
        gun.GetComponent<Animator>().runtimeAnimatorController = GunController();
        Set(t.g1, "playSelfAudio", true);
        t.g1.barrel = Child(gun, "barrel");
        t.g1.barrel.transform.localRotation = Quaternion.Euler(0, 180, 0);
        t.g1.projSpawnPosition = Child(gun, "muzzle").transform;
        t.g1.projSpawnPosition.localPosition = new Vector3(0, 0, 2);
        t.g1.pArray = Enumerable.Range(0, 4).Select(i =>
        {
            var shot = Child(gun, "shot" + i, typeof(projectile)).GetComponent<projectile>();
            JsonUtility.FromJsonOverwrite("{\"speed\":200,\"lifeTime\":2,\"damage\":40,\"drop\":0}", shot);
            shot.damageFalloff = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
            shot.c = t.g1;
            return shot;
        }).ToArray();
        Set(t.g1, "pCount", 4u);
        return AddPart(ship, prefab, partNum, Vector3.zero);
    }

    [Fact]
    public void HealingStationHealsTheHurtPlayerByFiftyAndNotPastFullHealth()
    {
        var prefab = PartPrefab<HealingStation>(extra: new[] { typeof(ParticleSystem), typeof(AudioSource) });
        Set(prefab.GetComponent<HealingStation>(), "healingPS", prefab.GetComponent<ParticleSystem>());
        Set(prefab.GetComponent<HealingStation>(), "healingAud", prefab.GetComponent<AudioSource>());
        var station = AddPart(ship, prefab, 0, Vector3.zero).GetComponent<HealingStation>();
        pc.hpModule.hp = 30;
        station.TryActivate(pc);
        EngineHost.RunFrame();
        Assert.Equal(80, pc.hpModule.hp);
        station.TryActivate(pc);
        EngineHost.RunFrame();
        Assert.Equal(100, pc.hpModule.hp);
        station.TryActivate(pc);
        EngineHost.RunFrame();
        Assert.Equal(100, pc.hpModule.hp);
        NoErrors();
    }

    [Fact]
    public void GunnerMountsTurnsFiresAndReloadsTheTurret()
    {
        var t = Turret(0, typeof(TurretActivatable)).GetComponent<turret>();
        var gunAnim = t.g1.GetComponent<Animator>();
        ship.MarkDone();
        EngineHost.RunFrame();
        Assert.Equal("Hold E: Pilot Turret", t.GetComponent<TurretActivatable>().GetNote());
        t.GetComponent<TurretActivatable>().TryActivate(pc);
        EngineHost.RunFrame();
        Assert.Same(pc, t.user);
        Assert.True(pc.movementOverride);
        Assert.Equal("Dismount", t.GetComponent<TurretActivatable>().GetNote());

        Press(UniversalControl.mouseX, 60); // a second of the mouse to the right: 1 degree a frame at sensitivity 1
        EngineHost.RunFrames(60);
        Press(UniversalControl.mouseX, 0);
        EngineHost.RunFrames(10);
        Assert.InRange(t.swivel.transform.localEulerAngles.y, 59, 61); // the swivel follows (1.67 degrees a frame at full pressure)
        Assert.InRange(t.desiredRot.eulerAngles.y, 59, 61); // the aim sent to the others (CmdRotateTurret)

        int Shots() => t.g1.pArray.Count(p => p.gameObject.activeSelf);
        void Frames(int n) { for (int i = 0; i < n; i++) { EngineHost.RunFrame(); Transitions(gunAnim); } }
        gunAnim.SetInteger("Magazine", 2); // loaded, a full magazine
        Press(UniversalControl.leftClick, 1); // holding the trigger
        Frames(1);
        Assert.Equal(1, Shots());
        var shot = t.g1.pArray.First(p => p.gameObject.activeSelf).transform.forward;
        Assert.True(Vector3.Angle(shot, Quaternion.Euler(0, 60, 0) * Vector3.forward) < 1, "shot along " + shot); // where it points
        Assert.Equal(1, t.GetAmmo(0));
        Frames(1);
        Assert.Equal(2, Shots()); // the next round, then the empty magazine reloads
        Assert.Equal(0, t.GetAmmo(0));
        Frames(1);
        Assert.Equal(2, Shots()); // none while reloading
        Assert.Equal(2, t.GetAmmo(0));
        Frames(1);
        Assert.Equal(3, Shots());
        Press(UniversalControl.leftClick, 0);
        Frames(2);
        Assert.Equal(1, t.GetAmmo(0));
        Press(UniversalControl.reload, 1); // the reload key tops up a loaded gun early
        Frames(2);
        Press(UniversalControl.reload, 0);
        Assert.Equal(2, t.GetAmmo(0));
        Assert.Equal(3, Shots());

        Press(UniversalControl.activate, 1); // E again: out of the seat
        Frames(1);
        Press(UniversalControl.activate, 0);
        Assert.Null(t.user);
        Assert.False(pc.movementOverride);
        Assert.False(t.GetActive());
        NoErrors();
    }

    [Fact]
    public void AutoTargettingSeatsAnAiGunnerThatTheCrewSwitchesOffAndOn()
    {
        var gunner = EngineHost.NewPrefab("TurretAI", typeof(turretAI));
        Set(gunner.GetComponent<turretAI>(), "maxHeatCurve", new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1)));
        ship.turretAIModule = gunner;
        var t = Turret(0, typeof(TurretController)).GetComponent<turret>();
        var box = t.GetComponent<TurretController>();
        Set(ship, "angularDragCoefficientCurve", new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1)));
        ShipSounds(ship);
        GMData.GMDataScript.md = new GameObject("Map").AddComponent<MapData>(); // clear weather
        ship.FinalizeBuild(); // AirshipGenerator, once every part is in
        EngineHost.RunFrame();
        Assert.True(t.isAI);
        Assert.True(t.GetActive());
        Assert.Single(t.GetComponentsInChildren<turretAI>());
        Assert.Equal("Disable Auto Targetting", box.GetNote());

        box.TryActivate(pc);
        EngineHost.RunFrame();
        Assert.False(t.isAI);
        Assert.False(t.GetActive());
        Assert.Equal("Enable Auto Targetting", box.GetNote());
        box.TryActivate(pc);
        EngineHost.RunFrame();
        Assert.True(t.isAI);
        Assert.Null(t.user);
        NoErrors();
    }
}
}
