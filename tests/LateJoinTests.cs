using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// Late join: a player who joins a match already under way. His lobby player (he sits in the lobby when the host launches,
// or joins it after) takes a crew slot; when his client is ready in the world the server trades it for a game player and
// resyncs him (lobbyOverrides.OnServerReady -> DMTeamManager.readyPlayer -> commands.ResyncPlayer -> CompleteResync): the
// world's ships and players are sent, he is put on his captain's ship (LookForCaptainsShip -> RpcFinishResync) and the
// reconnect overlay gives way to "Sync complete!". Client RPCs run where they are called (no weaver), so the joining player
// is this process's own client (the host's local player); his captain is a remote player. The world scene is built here
// with the pieces the resync reads.
public class LateJoinTests : TestWorld, System.IDisposable
{
    public LateJoinTests()
    {
        NewSteamSession();
        EngineHost.RegisterScene("build", () => { });
        EngineHost.RegisterScene("deathmatch", World);
        EngineHost.RegisterScene("multiplayerLobby", () => MultiplayerLobby());
        new GameObject("SteamManager").AddComponent<SteamManager>();
        InputRelay();
        SceneManager.LoadScene("multiplayerLobby");
        EngineHost.RunFrame();
        Chat();
        EngineHost.RunFrames(2);
        NetworkManager.singleton.GetComponent<NetworkLobbyManager>().gamePlayerPrefab = GamePlayerPrefab();
        DMManager.mainMenu.host();
        EngineHost.RunFrames(5);
    }

    public new void Dispose() { Steamworks.GameServer.Shutdown(); base.Dispose(); }

    // The world scene's pieces the resync reads: the match (expedition, the lobby's map), the map, the server's commands, the HUD.
    static void World()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        var go = new GameObject("GMData");
        go.SetActive(false);
        var gm = go.AddComponent<GMData>();
        gm.GameMode = GameModesData.GameModes.expedition;
        gm.md = DMTeamManager.DMTM.GetMapData();
        gm.ceilingStart = 600;
        gm.waterBase = new GameObject("Water").AddComponent<UnityStandardAssets.Water.WaterBase>();
        Set(gm, "teamCount", 16);
        Set(gm, "scoreboardPlayerPrefab", ScoreboardRow());
        Set(gm, "scoreboardContent", UI("Scoreboard", null).transform);
        var escort = new GameObject("EscortArtifact");
        escort.SetActive(false);
        gm.escortArtifact = escort.AddComponent<EscortTheArtifact>();
        gm.raceManager = new GameObject("RaceManager").AddComponent<RaceManager>();
        go.SetActive(true);
        var spawns = new GameObject("SpawnManager") { tag = "spawnMan" }.AddComponent<spawnManager>();
        spawns.spawnPoints = new[] { new GameObject("SpawnPoint") };
        WorldMap(Vector2Int.zero);
        var hud = Hud();
        var overlay = hud.transform.Find("Reconnect");
        Set(hud, "reconnectProgressBar", UI("Progress", overlay).GetComponent<RectTransform>());
        Set(hud, "reconnectProgressHeader", Label("Status", overlay));
        Set(hud, "slotAmmos", Enumerable.Range(0, 3).Select(i => Label("Ammo" + i, hud.transform)).ToArray());
        var hp = UI("Hitpoints", hud.transform, typeof(UI_playerHP)).GetComponent<UI_playerHP>();
        hp.hpBar = UI("Bar", hp.transform); hp.hpCounter = Label("Counter", hp.transform).gameObject;
        hp.damageOverlays = new GameObject[0]; hp.overlayThresholds = new int[0];
        hud.hitpointsUI = hp.gameObject;
        var scrap = UI("Scrap", hud.transform, typeof(UI_playerScrap)).GetComponent<UI_playerScrap>();
        scrap.scrapBar = UI("Bar", scrap.transform); scrap.scrapCounter = Label("Counter", scrap.transform).gameObject;
        hud.scrapUI = scrap.gameObject;
        Fill(hud, "blackoutImage");
        Set(hud, "blackoutCurve", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)));
        var ch = UI("Crosshair", hud.transform);
        ch.SetActive(false);
        var chm = ch.AddComponent<CrosshairManager>();
        Fill(chm, "actText", "lBracket", "rBracket", "lPivot", "rPivot", "lAmmo", "rAmmo", "dot", "connectionFaceDots:5", "toolTipText", "dotParent");
        chm._crosshairSize = 1; chm.baseBloomMult = 1;
        chm.hitMarkerDatum = Enumerable.Range(0, 3).Select(i => new CrosshairManager.HitMarkerData { ticks = new Image[0], timeToDisplay = 0.3f,
            falloffCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)) }).ToArray();
        ch.SetActive(true);
    }

    // The game player (NetworkLobbyManager.gamePlayerPrefab) as the world scene's: playerHP, playercontrol, commands (its solo and
    // auxiliary commands prefabs), inventory, position sync, third- and first-person bodies and the camera rig of a local player.
    static GameObject GamePlayerPrefab()
    {
        var p = EngineHost.NewPrefab("GamePlayer", typeof(NetworkIdentity), typeof(CharacterController), typeof(commands), typeof(playercontrol),
            typeof(playerHP), typeof(playerInventory), typeof(syncPlayerPos));
        p.GetComponent<NetworkIdentity>().localPlayerAuthority = true;
        var pc = p.GetComponent<playercontrol>();
        pc.cc = p.GetComponent<CharacterController>(); pc.TPSkele = Body("ThirdPersonBody");
        pc.hpModule = p.GetComponent<playerHP>(); pc.cmds = p.GetComponent<commands>(); pc.inventory = p.GetComponent<playerInventory>();
        pc.hpModule.pc = pc; pc.hpModule.hpMax = 100; pc.cmds.pc = pc;
        Set(pc, "firstPersonBodyPrefab", Body("FirstPersonBody"));
        var deadBody = EngineHost.NewPrefab("DeadBody", typeof(PlayerDummy));
        Dummy(deadBody.GetComponent<PlayerDummy>());
        Set(pc.hpModule, "deadBodyCollisionsPrefab", deadBody);
        Set(pc.hpModule, "deadBodyNoCollisionsPrefab", deadBody);
        Set(pc.hpModule, "ppp", ScriptableObject.CreateInstance<UnityEngine.PostProcessing.PostProcessingProfile>());
        Fill(pc.hpModule, "uiAnchor", "nameplate");
        Fill(pc, "submergeSound", "unarmedStrike");
        pc.cmds.positionSync = p.GetComponent<syncPlayerPos>();
        pc.cmds.onlyThisUserPrefab = EngineHost.NewPrefab("PlayerCommands", typeof(NetworkIdentity), typeof(NetworkIdentitySolo), typeof(commands));
        var aux = EngineHost.NewPrefab("AuxiliaryCommands", typeof(NetworkIdentity), typeof(commands));
        aux.GetComponent<NetworkIdentity>().localPlayerAuthority = true;
        aux.GetComponent<commands>().auxiliary = true;
        pc.cmds.auxiliaryCommandsPrefab = aux;
        // the camera rig: cameras, brain, first-person arms (at rest in "Idle")
        var c = EngineHost.NewPrefab("PlayerCamera", typeof(Camera), typeof(cameraControl), typeof(playerBrain), typeof(PlayerDummy), typeof(Animator), typeof(animationManager));
        var cc = c.GetComponent<cameraControl>();
        cc.cam = c.GetComponent<Camera>(); cc.anim = c.GetComponent<Animator>(); cc.am = c.GetComponent<animationManager>();
        Fill(cc, "fpCam", "hudCam", "faceTransform");
        Set(cc, "speedLines", EngineHost.NewPrefab("SpeedLines", typeof(ParticleSystem)));
        var brain = c.GetComponent<playerBrain>();
        brain.cameraTransform = c.transform;
        Set(brain, "cam", cc.cam);
        Fill(brain, "oceanSound", "lpf", "emergeSound", "submergeSound", "submersionEffect", "unsubmersionEffect");
        var arms = new RuntimeAnimatorController { states = { new RuntimeAnimatorController.State { name = "Idle", tag = "idle" } } };
        cc.anim.runtimeAnimatorController = arms;
        Set(cc.am, "aOverride", new AnimatorOverrideController(arms));
        Set(cc.am, "a", cc.anim);
        Dummy(c.GetComponent<PlayerDummy>());
        pc.cam = c;
        return p;
    }

    // An airman's body: the animated skeleton with feet, IK and a cosmetics dummy.
    static GameObject Body(string name)
    {
        var b = EngineHost.NewPrefab(name, typeof(Animator), typeof(thirdPersonAnimationManager));
        var t = b.GetComponent<thirdPersonAnimationManager>();
        t.skeleton = b.GetComponent<Animator>();
        Fill(t, "lFootIK", "rFootIK", "lFoot", "rFoot", "rightHand", "leftIKSolver", "rightIKSolver", "leftFootIKSolver", "rightFootIKSolver", "playerDummy", "moveForHanging", "hangAnchor");
        t.tools = new GameObject[0];
        Dummy(t.playerDummy);
        return b;
    }

    // A cosmetics dummy with no cosmetics: its own origin, team materials (spectator, none, blue, red).
    static void Dummy(PlayerDummy d)
    {
        d.origin = d; d.cosmeticAnchors = new PlayerCosmeticAnchor[0]; d.teamColoredRends = new TeamColoredRender[0];
        Set(d, "teamMaterials", Enumerable.Range(0, 4).Select(i => new Material((Shader)null)).ToArray());
    }

    // Fills the named reference fields (a GameObject, Transform or component type; "name:n" for an array of n) with new children
    // named after them (UI objects under UI, prefab parts under a prefab).
    static void Fill(Component c, params string[] fields)
    {
        foreach (var spec in fields)
        {
            var parts = spec.Split(':');
            FieldInfo f = null;
            for (var t = c.GetType(); f == null; t = t.BaseType) f = t.GetField(parts[0], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            var type = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType;
            bool plain = type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type);
            object New(string n)
            {
                var types = plain ? new System.Type[0] : new[] { type };
                var go = c.transform is RectTransform ? UI(n, c.transform, types) : Child(c.gameObject, n, types);
                return type == typeof(GameObject) ? go : plain ? go.transform : go.GetComponent(type);
            }
            if (!f.FieldType.IsArray) { f.SetValue(c, New(parts[0])); continue; }
            var a = System.Array.CreateInstance(type, int.Parse(parts[1]));
            for (int i = 0; i < a.Length; i++) a.SetValue(New(parts[0] + i), i);
            f.SetValue(c, a);
        }
    }

    [Fact]
    public void PlayerJoiningAMatchUnderWayIsResyncedOntoHisCaptainsShip()
    {
        // Ann captains crew 0 of team 0; the match is launched and she is in the world with her ship
        var (_, ann) = Join("Ann", 7);
        ann.CmdSendCaptainRequest(ann.gameObject, 0, 0);
        EngineHost.RunFrame();
        // this client's player joins her crew in the lobby (the crew page: shares, the ship-ready page's fort and siege ship buttons)
        foreach (var f in new[] { "captainSharesText", "crewSharesText" }) Set(DMTeamManager.DMTM, f, Label(f, DMManager.mainMenu.transform));
        foreach (var f in new[] { "fortSelectButton", "siegeShipSelectButton" }) Set(DMTeamManager.DMTM, f, UI(f, DMManager.mainMenu.transform));
        Set(DMManager.mainMenu, "toHangarButton", UI("ToHangar", DMManager.mainMenu.transform)); // shown once in battle
        var me = lobbyPlayerManager.localLobbyPM;
        me.CmdSendCrewRequest(0, 0);
        EngineHost.RunFrame();
        Assert.Equal(0, me.playerTeamNum);
        DMTeamManager.DMTM.launched = true;
        SceneManager.LoadScene("deathmatch");
        EngineHost.RunFrame();
        CatchErrors();
        var server = new GameObject("ServerCommands", typeof(commands)); // the world's commands (commands.cmds)
        server.tag = "network";
        NetworkServer.Spawn(server);
        EngineHost.RunFrame();

        // this client's player loads into the world after the launch
        var conn = NetworkManager.singleton.client.connection;
        ClientScene.Ready(conn); // the world scene is loaded on this client
        var captain = Player(0, true, "Ann"); // Ann in the world with her ship
        Fill(captain.pc, "submergeSound", "unarmedStrike");
        var ship = Ship(new Vector3(0, 120, 0), 0, 0);
        ShipSounds(ship);
        ship.FinalizeBuild(); // AirshipGenerator, once every part is in
        captain.pc.homeShip = captain.pc.originalHomeShip = ship;
        var player = conn.playerControllers[0].gameObject.GetComponent<playercontrol>(); // his lobby player traded for a game player
        Assert.NotNull(player);
        var overlay = UI_HUDManager.HUDCanvas.transform.Find("Reconnect").gameObject;
        EngineHost.RunFrames(2);
        Assert.True(overlay.activeSelf); // the resync started
        for (int i = 0; i < 60 * 30 && !ChatLines().Contains("Sync complete!"); i++) EngineHost.RunFrame();

        Assert.Contains("Sync complete!", ChatLines());
        Assert.Same(player, playercontrol.localPC);
        Assert.Same(ship, player.homeShip);
        Assert.True(player.cmds.reconnectCompleted);
        Assert.False(overlay.activeSelf);
        NoErrors();
    }

    // In a battle (no captains joining in progress) a crewman who drops after the launch and reconnects is put back in the crew
    // he launched with, his role locked (ReassumeRole, from the positions saved at launch); a newcomer gets no role.
    [Fact]
    public void CrewmanReconnectingToALaunchedBattleRetakesHisLockedCrewSlot()
    {
        DMTeamManager.DMTM.ServerSetGameMode(1);
        var (_, ann) = Join("Ann", 7);
        ann.CmdSendCaptainRequest(ann.gameObject, 0, 0);
        var (cyClient, cy) = Join("Cy", 9);
        cy.CmdSendCrewRequest(0, 0);
        EngineHost.RunFrame();
        Assert.Equal(0, cy.playerTeamNum);
        DMTeamManager.DMTM.SavePlayerPositions(); // what DMManager.launchDM does before loading the world
        DMTeamManager.DMTM.launched = true;

        cyClient.Disconnect();
        EngineHost.RunFrame();
        (_, cy) = Join("Cy", 9);
        var (_, dee) = Join("Dee", 11);

        Assert.Equal((0, 0), (cy.playerTeamNum, cy.playerCaptainNum));
        Assert.True(cy.roleLocked);
        Assert.Contains(cy, DMTeamManager.DMTM.teamData.GetCrew(0, 0));
        Assert.Equal(-1, dee.playerTeamNum);
        Assert.False(dee.roleLocked);
        NoErrors();
    }
}
