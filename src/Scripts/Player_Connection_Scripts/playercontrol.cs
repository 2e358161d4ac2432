/*
 * Runs a networked player character. Every instance tracks water contact and nearby world cells,
 * and remote copies on a client push the local player apart. Only the local player reads input to
 * move a CharacterController: walking, slopes, ladders, crouch, jumps and air control. It also
 * rides moving platforms and handles camera bob, menus and tools. Update does submersion,
 * movement, menus and cell tracking in that order. FixedUpdate carries the player with the
 * platform and sets platformMoved, which the next ManagePlayerMovement uses up.
 * OnControllerColliderHit runs inside cc.Move and stores the ground normal and fall damage that
 * the next frame's slope maths reads.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System;
using UnityEngine.UI;
public class playercontrol : NetworkBehaviour
{
    /// <summary>
    /// Set in Start, and only by the instance whose isLocalPlayer is true. PushOutOfOtherPlayers
    /// and RpcShareOwnership reach the local player through it, so it stays null on a server with
    /// no local player.
    /// </summary>
    public static playercontrol localPC;

    public playerInventory inventory;

    public commands cmds;

    public thirdPersonAnimationManager turretBody;

    /// <summary>
    /// Backing field for homeShip. ClearHomeShip also writes it directly when the ship reports its
    /// destruction.
    /// </summary>
    private shipManager _homeShip;
    /// <summary>
    /// The setter moves the ClearHomeShip subscription from the old ship to the new one, so a
    /// destroyed ship nulls this reference. Assigning the same ship again changes no subscription,
    /// so the handler is never added twice. Assigning null, as OnDestroy does, only unsubscribes.
    /// </summary>
    public shipManager homeShip
    {
        get { return _homeShip; }
        set
        {
            if (_homeShip != value)
            {
                if(value != null)
                {
                    value.shipDestroyedCallback += ClearHomeShip;
                }

                if(_homeShip != null)
                {
                    _homeShip.shipDestroyedCallback -= ClearHomeShip;
                }
            }
            _homeShip = value;
        }
    }

    private shipManager _originalHomeShip;
    /// <summary>
    /// Works like homeShip but with ClearOriginalHomeShip. RpcMoveToNewShip sets both properties to
    /// the same ship, and after that they change independently.
    /// </summary>
    public shipManager originalHomeShip
    {
        get { return _originalHomeShip; }
        set
        {
            if (_originalHomeShip != value)
            {
                if (value != null)
                {
                    value.shipDestroyedCallback += ClearOriginalHomeShip;
                }

                if (_originalHomeShip != null)
                {
                    _originalHomeShip.shipDestroyedCallback -= ClearOriginalHomeShip;
                }
            }
            _originalHomeShip = value;
        }
    }

    /// <summary>
    /// Writes the backing field directly instead of going through the setter, so the subscription
    /// is left as it is. The shipManager argument is not used.
    /// </summary>
    void ClearHomeShip(shipManager sm)
    {
        _homeShip = null;
    }

    void ClearOriginalHomeShip(shipManager sm)
    {
        _originalHomeShip = null;
    }

    private bool _spectating;

    /// <summary>
    /// True hides the first-person body, resets camera speed, sets the HUD to none and drops the
    /// platform. False ends camera orbit, restores the HUD and puts the camera back at camHeight
    /// facing forward. The early return keeps the two branches apart. The setter uses camCon and
    /// cam, which Start only sets up for the local player.
    /// </summary>
    public bool spectating {
        get { return _spectating; }
        set
        {
            _spectating = value;
            cc.detectCollisions = value;
            if (firstPersonBody) firstPersonBody.gameObject.SetActive(!spectating);
            if (value)
            {
                camCon.ResetSpeed();
                UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.none;
                activePlatform = null;
                return;
            }
            camCon.EndOrbit();
            UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.hud;
            cam.transform.localRotation = Quaternion.identity;
            cam.transform.localPosition = new Vector3(0, camHeight, 0);
        }
    }

    /// <summary>
    /// Needs ladderMode, a lastLadder that is still active in the hierarchy, and a pushForce below
    /// about 0.316 in magnitude (square 0.1). A strong push therefore takes the player off the
    /// ladder.
    /// </summary>
    bool OnLadder
    {
        get { return ladderMode && lastLadder && pushForce.sqrMagnitude < 0.1f && lastLadder.activeInHierarchy; }
    }

    public thirdPersonAnimationManager tpam;

    [SerializeField] public thirdPersonAnimationManager firstPersonBody;
    public animationManager fpam;

    public cameraControl camCon;

    public GameObject cam;
    public float camHeight;

    public GameObject node;

    //maximum walking speed
    public float speedMax;
    //speed multiplier applied to player input
    public float speedMod;
    /// <summary>
    /// Last frame's smoothed move direction. MoveTowards starts from it, so speed builds up at
    /// acceleration or airAcceleration per second. A jump sets it back to zero.
    /// </summary>
    Vector3 lastMove = Vector3.zero;
    [SerializeField] float acceleration;
    [SerializeField] float airAcceleration;
    [SerializeField] float maxSlope;
    [SerializeField] float ladderSpeed;
    /// <summary>
    /// Multiplies ground movement only when the player is not on a ladder. On a ladder the factor
    /// is 1.
    /// </summary>
    [SerializeField] float ladderSlow = 0.8f;
    public float backPedalSlow = 0.65f;
    /// <summary>
    /// Multiplier applied to ground and air speed. The default of 1 leaves speed unchanged.
    /// </summary>
    public float damageSlow = 1;
    /// <summary>
    /// Fraction of ground speed taken away on slopes, clamped to 0..1. It is recomputed every
    /// grounded frame and zeroed in the air or on flat ground.
    /// </summary>
    float slopeSlow = 0;
    [SerializeField] Vector3 playerInput;


    [SerializeField] AnimationCurve slopeSlowCurve;
    [SerializeField] AnimationCurve alignmentSlowCurve;

    float twist = 0;


    //rate at which mouse turns player
    public float sensitivity;
    public float controllerSensitivity;

    public CharacterController cc;


    //upward speed when moving upwards
    public float jumpSpeed;

    public float gravity;

    //velocity
    public Vector3 moveForce = new Vector3(0f, 0f, 0f);
    /// <summary>
    /// Slide velocity actually applied. Each frame it moves toward the target slide at slideGain,
    /// or at a tenth of that while airborne.
    /// </summary>
    Vector3 dSlide = Vector3.zero;
    /// <summary>
    /// Vector3.Scale by this drops the y component and keeps horizontal motion only.
    /// </summary>
    Vector3 flattener = new Vector3(1, 0, 1);
    public float crouchSpeed;
    [SerializeField] bool crouch;
    [SerializeField] AnimationCurve fallDamageCurve;
    
    //pushing and pulling forces, like rocket boots and slopes
    public Vector3 pushForce = new Vector3(0f, 0f, 0f);
    /// <summary>
    /// Added to a single move and then cleared at the end of ManagePlayerMovement. Remote player
    /// copies subtract from the local player's value to separate players.
    /// </summary>
    public Vector3 oneFrameForce = new Vector3(0f, 0f, 0f);

    
    [SerializeField] float height;
    [SerializeField] float radius;
    [SerializeField] float pushMagnitude;

    [SerializeField] AudioSource submergeSound;
    [SerializeField] ParticleSystem submergePS;
    public bool submerged;

    public bool movementOverride;
    public bool lookOverride;

    public GameObject lastLadder;

    public bool ladderMode;

    public bool waterMode;

    [SerializeField] public toolBase unarmedStrike;

    /// <summary>
    /// Jump cooldown in seconds. It only counts down while grounded and is set to 0.2 after each
    /// jump.
    /// </summary>
    float jumpCD;
    public float jumpLimit;
    [SerializeField] float pushForceDecay = 0.1f;
    [SerializeField] float slideGain = 0.1f;
    /// <summary>
    /// Ground normal from the most recent collisions. It falls back to up when no hit claimed it in
    /// a frame.
    /// </summary>
    Vector3 norm;

    [SerializeField] Vector3 grad;
    [SerializeField] float slope;
    [SerializeField] float slideMag;
    [SerializeField] float slideStart;
    [SerializeField] float maxSlide;
    [SerializeField] float stepOffset;
    RaycastHit h;
    /// <summary>
    /// True when a frame's collisions start, so the first hit normal is always taken. Later hits
    /// replace it only with a more upward-facing normal.
    /// </summary>
    bool takeAnyNorm = true;
    
    
    /// <summary>
    /// Platform being ridden. GetPlatformRelativePosition caches the player's pose in its local
    /// space so RelocateOnPlatform can map it back to world space after the platform moves.
    /// </summary>
    public Transform activePlatform;
    public Vector3 activeLocalPlatformPoint;
    public Vector3 activeGlobalPlatformPoint;
    public bool ridingEnabled = true;

    public bool skipRot;
    public bool skipShift;

    Vector3 up = Vector3.up;
    Vector3 zero = Vector3.zero;

    Vector3 slide = Vector3.zero;
    int fallDmg;
    /// <summary>
    /// Fall-damage cooldown in seconds. Each damaging hit adds 3, and ManagePlayerMovement counts
    /// it down.
    /// </summary>
    public float dealtFD;
    public playerBrain brain;
    public playerHP hpModule;

    public bool showPlayerNameTags = false;




    [System.NonSerialized] public bool freeLookOnControlStations = false;

    [System.NonSerialized] public Transform stabilizerT;

    public bool stabilizeCamera = false;

    [System.NonSerialized] public Vector3 lookDirection;


    public Quaternion activeLocalPlatformRotation;
    public Quaternion activeGlobalPlatformRotation;

    public GameObject[] weatherEffects;

    public GameObject TPSkele;

    [SerializeField] GameObject firstPersonBodyPrefab;

    public Animator anim;

    public delegate void ContextMenuActivated(playercontrol pc);
    public ContextMenuActivated contextMenuActivated;
    Vector3 platformPosition;
    Quaternion platformRotation;
    int walkingAnimationHash;


    public float comboLockOut;
    public float reloadTimer;
    public float reloadTime;
    public toolBase activeTool;
    float directionModifier;

    /// <summary>
    /// Grows while airborne and drifts back up to at most 0 while grounded, on a ladder or under
    /// movement override. Below 1.6 the player keeps riding the platform. A negative value, such as
    /// the -0.5 from SnapToPosition, buys extra airborne time before the ride ends.
    /// </summary>
    public float timeOffPlatform = 0;
    /// <summary>
    /// Seconds the turning animation flag stays on after a fast turn.
    /// </summary>
    float turningAnimationTime = 0;

    /// <summary>
    /// Grounded or on a ladder, as last computed by ManagePlayerMovement. It stays false while
    /// movementOverride is set.
    /// </summary>
    bool trueGrounded;

    /// <summary>
    /// One-shot displacement that is added to the next move unscaled by time and then cleared.
    /// </summary>
    public Vector3 translations;
    /// <summary>
    /// When activePendulum is set and this vector is longer than pendulumLength,
    /// ApplyPendulumForces pulls moveForce back against it.
    /// </summary>
    public Vector3 pendulumVector;
    public float pendulumLength;
    public bool activePendulum;

    /// <summary>
    /// Landing bob state. bobTime runs up to maxBobTime while bobbing. maxBob.y is set per landing
    /// by AddBob within maxBobMagnitude..0.
    /// </summary>
    float bobTime = 0f;
    [SerializeField] AnimationCurve bobbingCurve;
    bool bobbing = false;
    Vector3 noBob = Vector3.zero;
    Vector3 maxBob = new Vector3(0, -0.25f, 0);
    float maxBobMagnitude = -0.5f;
    float maxBobTime = 0.4f;

    /// <summary>
    /// Offset from the platform-carried position to the goal position. cc.Move sweeps it so the
    /// platform-relative correction collides with the world.
    /// </summary>
    Vector3 platformCorrection;
    /// <summary>
    /// Velocity inherited from a platform after leaving it, applied once per physics step while
    /// airborne.
    /// </summary>
    public Vector3 platformSpeed;

    /// <summary>
    /// Squared distance from this remote copy to the local player. PushOutOfOtherPlayers writes it.
    /// </summary>
    public float squareDistanceFromPlayer;


    /// <summary>
    /// In sand mode any connection may observe this player. Otherwise the owner may when ready, and
    /// other connections only if they are in the lobby's battle-ready list.
    /// </summary>
    public override bool OnCheckObserver(NetworkConnection newObserver)
    {
        if ((GMData.GMDataScript && GMData.GMDataScript.GameMode == GameModesData.GameModes.sand) || (connectionToClient == newObserver && connectionToClient.isReady))
        {
            return true;
        }
        return NetworkManager.singleton.GetComponent<lobbyOverrides>().connectionsReadyForBattle.Contains(newObserver);
    }

    /// <summary>
    /// Outside outpost mode, rebuilds the observer set from every ready battle connection plus the
    /// owner, and adds each one to the NetworkIdentity directly too. Returning true tells UNet the
    /// custom set is used. In outpost mode it returns false and UNet's default visibility applies.
    /// </summary>
    public override bool OnRebuildObservers(HashSet<NetworkConnection> newObservers, bool initial)
    {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.outpost)
        {
            newObservers.Clear();
            foreach (NetworkConnection conn in NetworkManager.singleton.GetComponent<lobbyOverrides>().connectionsReadyForBattle)
            {
                if (conn != null && conn.isReady)
                {
                    newObservers.Add(conn);
                    GetComponent<NetworkIdentity>().AddObserver(conn);
                }
            }
            if (connectionToClient != null && connectionToClient.isReady)
            {
                newObservers.Add(connectionToClient);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds observers, without the initial flag, only when the connection is already ready.
    /// </summary>
    IEnumerator RebuildWhenReady(NetworkConnection conn)
    {
        if (conn != null)
        {
            if (conn.isReady)
            {
                GetComponent<NetworkIdentity>().RebuildObservers(false);
                yield break;
            }
            yield return new WaitForFixedUpdate();
        }
        Debug.Log("Conn went null");
    }

    /// <summary>
    /// Runs on every instance. Collisions stay off until play begins. A third-person skeleton is
    /// built from TPSkele under the player, 0.713 units below its origin, disabled and initialised.
    /// cmds.CreateScp runs here, before Start, whose outpost branch uses cmds.scp.
    /// </summary>
    private void Awake()
    {
        activeGlobalPlatformPoint = transform.position;
        activeLocalPlatformPoint = transform.position;
        cc.detectCollisions = false;
        GameObject skeleletonBody = Instantiate(TPSkele);
        skeleletonBody.transform.SetParent(transform);
        skeleletonBody.transform.localPosition = new Vector3(0f, -0.7133331f, 0);
        skeleletonBody.transform.localRotation = Quaternion.identity;
        tpam = skeleletonBody.GetComponent<thirdPersonAnimationManager>();
        tpam.playerT = this.transform;
        tpam.Disable(false);
        tpam.Initialize(this);
        cmds.CreateScp();
    }




    /// <summary>
    /// Radius in cells of the diamond that TrackCell registers around the player.
    /// </summary>
    int nearbyRange = 2;
    /// <summary>
    /// Cell where the player's nearby cells were last registered. TrackCell compares the current
    /// cell with it.
    /// </summary>
    public Vector2Int lastCell = new Vector2Int(-54684, -43554);
    /// <summary>
    /// Cells currently registered with CellManager for this player. OnDestroy unregisters them.
    /// </summary>
    HashSet<Vector2Int> nearbyCells = new HashSet<Vector2Int>();


    /// <summary>
    /// The local-player branch reads settings, builds the camera and first-person body, and wires
    /// animator behaviours back to this component. Outside outpost it locks controls so the player
    /// starts spectating. In outpost it spawns right away and turns on the controller and collider.
    /// Every instance then gets its own unarmed strike and a detached splash sound. Non-clients
    /// lose the particle system.
    /// </summary>
    void Start()
    {
        if (isLocalPlayer)
        {
            playercontrol.localPC = this;
            sensitivity = PlayerPrefs.GetFloat("sensitvity");
            controllerSensitivity = PlayerPrefs.GetFloat("controllerSense") * 15;
            freeLookOnControlStations = PlayerPrefs.GetInt("pilotingFreeLook") >= 0;
            UI_HUDManager.HUDCanvas.hitpointsUI.GetComponent<UI_playerHP>().init();
            UI_HUDManager.HUDCanvas.scrapUI.GetComponent<UI_playerScrap>().init();

            gameObject.name = "localPC";

            // Before this line cam holds the camera prefab. From here on it is the instantiated
            // child of this player.
            cam = Instantiate(cam, transform);

            if (QuestManager.qm)
            {
                cam.GetComponent<PlayerDummy>().ConfigureCosmetics(QuestManager.qm.cosmeticLoadout, -2);
            }

            camCon = cam.GetComponent<cameraControl>();
            camCon.pc = this;
            brain = cam.GetComponent<playerBrain>();

            cam.transform.localPosition = new Vector3(0, camHeight, 0);
            fpam = camCon.am;
            anim = camCon.anim;
            foreach (SMComboAttack smart in anim.GetBehaviours<SMComboAttack>())
            {
                smart.pc = this;
            }
            foreach (SMEquipingLockout smel in anim.GetBehaviours<SMEquipingLockout>())
            {
                smel.pc = this;
            }
            hpModule.GetVig();

            // The local player's third-person skeleton moves to turretBody and is disabled, and
            // tpam is cleared. OnDestroy later destroys turretBody.
            turretBody = tpam;
            turretBody.enabled = false;

            tpam = null;

            GameObject firstPersonObject = Instantiate(firstPersonBodyPrefab, this.transform);
            firstPersonBody = firstPersonObject.GetComponent<thirdPersonAnimationManager>();
            firstPersonBody.playerT = this.transform;
            firstPersonBody.Initialize(this);
            firstPersonBody.firstPersonMode = true;
            firstPersonBody.hangFromTransform = true;
            firstPersonBody.hangFrom = cam.transform;

            if (QuestManager.qm)
            {
                // The turret body is activated only for the cosmetics call and left inactive
                // afterwards.
                turretBody.gameObject.SetActive(true);
                turretBody.playerDummy.ConfigureCosmetics(QuestManager.qm.cosmeticLoadout, 0);
                turretBody.gameObject.SetActive(false);
            }

            if (QuestManager.qm)
            {
                firstPersonBody.playerDummy.ConfigureCosmetics(QuestManager.qm.cosmeticLoadout, 0);
            }

            if(GMData.GMDataScript.GameMode != GameModesData.GameModes.outpost)
            {
                lockControls();
            }

            if (GMData.GMDataScript.GameMode == GameModesData.GameModes.outpost)
            {
                cmds.scp.gameObject.SetActive(true);
                UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.hud;
                moveToSpawn();
                GMData.GMDataScript.SpawnLocalPlayerShip();
                //Setup your name
                cmds.scp.playerName.text = PlayerPrefs.GetString("playerAlias");
                cmds.scp.bg.color = GMData.GMDataScript.blueTeamColor;
                cc.enabled = true;
                GetComponent<CapsuleCollider>().enabled = true;
            }

            if (CellManager.cellManager)
            {
                CellManager.cellManager.SetPlayer(cam.transform);
            }

            showPlayerNameTags = (PlayerPrefs.GetInt("playerNames") == 1 ? true : false);


            walkingAnimationHash = Animator.StringToHash("speed");

            // Child transform with identity local rotation. With stabilizeCamera,
            // ManagePlayerMovement points it along lookDirection and reads its local yaw relative
            // to the player.
            stabilizerT = new GameObject().transform;
            stabilizerT.parent = this.transform;
            stabilizerT.localRotation = Quaternion.identity;

            UI_HUDManager.HUDCanvas.StartBlackout(1.179f);
        }

        // Each instance gets its own copy parented to the player, so the shared prefab is never
        // attacked with or moved.
        unarmedStrike = Instantiate<GameObject>(unarmedStrike.gameObject, this.transform).GetComponent<toolBase>();
        unarmedStrike.transform.localPosition = Vector3.zero;
        unarmedStrike.transform.localRotation = Quaternion.identity;
        // Unparented so the splash sound stays where ManageSubmersion places it, at water entry,
        // even as the player moves.
        submergeSound.transform.parent = null;

        if (!isClient)
        {
            Destroy(submergePS);
        }

        if (isLocalPlayer)
        {
            SettingsMenu.SettingsUpdateEvent += SettingsChanged;
        }
    }
    /// <summary>
    /// Copies the slider values straight into this component whenever the settings menu raises its
    /// event. Start subscribes it for the local player and OnDestroy unsubscribes it.
    /// </summary>
    void SettingsChanged(SettingsMenu sm)
    {
        controllerSensitivity = sm.controllerSensitivitySlider.value;
        sensitivity = sm.sensitivitySlider.value;
        freeLookOnControlStations = sm.pilotingFreeLookToggle.isOn;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawSphere(transform.position, 100);
    }

    /// <summary>
    /// Puts the player at the spawn point and turns it to face along -(x+1, 0, z). For example, a
    /// spawn at (10, 5, 20) faces along (-11, 0, -20), roughly toward the world origin.
    /// </summary>
    private void moveToSpawn()
    {
        this.transform.position = GameObject.FindGameObjectWithTag("spawnMan").GetComponent<spawnManager>().playerSpawn.transform.position;
        transform.rotation = Quaternion.LookRotation(-new Vector3(transform.position.x + 1, 0, transform.position.z));
    }


    [Command]
    void CmdPlayerLoaded(GameObject gamePlayer, GameObject lobbyPlayer)
    {
        DMTeamManager.DMTM.GetComponent<DMTeamManager>().readyPlayer(gamePlayer, lobbyPlayer);
    }

    /// <summary>
    /// Server side. Strips authority from any current owner. Grants it to this player's connection
    /// only if the target uses local player authority. Then sets this player as pilot and tells
    /// every client.
    /// </summary>
    [Command]
    public void CmdGiveOwnership(GameObject targ)
    {
        if (targ.GetComponent<NetworkIdentity>().clientAuthorityOwner != null)
        {
            targ.GetComponent<NetworkIdentity>().RemoveClientAuthority(targ.GetComponent<NetworkIdentity>().clientAuthorityOwner);
        }
        if (targ.GetComponent<NetworkIdentity>().localPlayerAuthority)
        {
            targ.GetComponent<NetworkIdentity>().AssignClientAuthority(connectionToClient);
        }
        targ.GetComponent<shipManager>().pilot = this.gameObject;
        RpcShareOwnership(targ);
    }

    /// <summary>
    /// A client that does not know the ship object asks the server for a ship update with an
    /// invalid id instead of setting the pilot.
    /// </summary>
    [ClientRpc]
    public void RpcShareOwnership(GameObject targ)
    {
        if (!targ)
        {
            playercontrol.localPC.cmds.CmdRequestShipUpdate(NetworkInstanceId.Invalid);
            return;
        }
        targ.GetComponent<shipManager>().pilot = this.gameObject;
    }

    /// <summary>
    /// Searches server connections for the one whose first player controller is sender and moves
    /// the ship's authority to it. It stops at the first match, and if nothing matches authority
    /// stays as it was.
    /// </summary>
    [Command]
    public void CmdGiveNewShipOwnership(GameObject sender, GameObject ship)
    {
        foreach (NetworkConnection conn in NetworkServer.connections)
        {
            if (conn != null)
            {
                if (conn.playerControllers.Count > 0 && conn.playerControllers[0].gameObject == sender)
                {
                    if (ship.GetComponent<NetworkIdentity>().clientAuthorityOwner != null)
                    {
                        ship.GetComponent<NetworkIdentity>().RemoveClientAuthority(ship.GetComponent<NetworkIdentity>().clientAuthorityOwner);
                    }

                    ship.GetComponent<NetworkIdentity>().AssignClientAuthority(conn);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Runs on every client. Clears the dead flag and sets both home-ship references, or nulls them
    /// if the ship is missing. With a control station, the player goes to (0, 0.9, 0.9) in the
    /// station's local space. Only the local player then releases controls and binds to the ship as
    /// its platform.
    /// </summary>
    [ClientRpc]
    public void RpcMoveToNewShip(GameObject ship)
    {
        hpModule.dead = false;
        shipManager sm;
        if (ship)
        {
            sm = ship.GetComponent<shipManager>();
        }
        else {
            sm = null;
        }
        originalHomeShip = homeShip = sm;
        if (sm && sm.sProps.controlStation)
        {
            transform.position = sm.sProps.controlStation.transform.TransformPoint(new Vector3(0, 0.9f, 0.9f));
            if (isLocalPlayer)
            {
                releaseControls();
                activePlatform = ship.transform;
                GetPlatformRelativePosition();
            }
        }
    }

    /// <summary>
    /// Leaving spectate always works. Entering it is blocked while movementOverride is already set.
    /// </summary>
    public void ToggleFreeCam()
    {
        if (spectating)
        {
            releaseControls();
        }
        else if (!movementOverride)
        {
            lockControls();
        }
    }

    /// <summary>
    /// Uses brain and fpam, which only the local player has, so only the local instance may call
    /// it.
    /// </summary>
    public void lockControls()
    {
        spectating = true;
        brain.passTarg = null;
        movementOverride = true;
        fpam.a.SetBool("hideArms", true);
    }

    public void releaseControls()
    {
        spectating = false;
        movementOverride = false;
        fpam.a.SetBool("hideArms", false);
    }

    /// <summary>
    /// Re-caches the platform-relative pose at the new position. Without it, the next relocation
    /// would pull the player back to the old spot on the platform.
    /// </summary>
    public void SnapToPosition(Vector3 worldPosition)
    {
        transform.position = worldPosition;
        GetPlatformRelativePosition();
    }

    /// <summary>
    /// The -0.5 adds to the 1.6 threshold, so the player can be airborne for about 2.1 seconds
    /// before leaving this platform.
    /// </summary>
    public void SnapToPosition(Vector3 worldPosition, Transform platform)
    {
        transform.position = worldPosition;
        activePlatform = platform;
        timeOffPlatform = -0.5f;
        GetPlatformRelativePosition();
    }

    /// <summary>
    /// Snaps the player back onto the cached platform point, re-caches it and reports whether there
    /// was a platform.
    /// </summary>
    public bool ResetToRelativePlatformPosition()
    {
        if (activePlatform)
        {
            RelocateOnPlatform(true);
            GetPlatformRelativePosition();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Also caches the platform's own pose, which DidPlatformMove compares against. It does nothing
    /// without a platform.
    /// </summary>
    public void GetPlatformRelativePosition()
    {
        //get platform position, inverse convert player position to local position, set it as return;
        if (activePlatform)
        {
            platformPosition = activePlatform.position;
            platformRotation = activePlatform.rotation;
            activeGlobalPlatformPoint = transform.position;
            activeLocalPlatformPoint = activePlatform.InverseTransformPoint(this.activeGlobalPlatformPoint);
            activeGlobalPlatformRotation = transform.rotation;
            activeLocalPlatformRotation = Quaternion.Inverse(platformRotation) * transform.rotation;
        }
    }

    /// <summary>
    /// Exact comparison with the pose cached by GetPlatformRelativePosition. Callers must make sure
    /// activePlatform is not null.
    /// </summary>
    bool DidPlatformMove()
    {
        return (activePlatform.rotation != platformRotation || activePlatform.position != platformPosition);
    }

    /// <summary>
    /// Moves the player only if forced or the platform moved. The rotation step computes how far
    /// the platform-carried rotation is from the cached global rotation. Any tilt that would move
    /// transform.up is taken out, and the result is reduced to yaw so the player stays upright.
    /// Rotation is skipped under lookOverride or while parented.
    /// </summary>
    public void RelocateOnPlatform(bool forceMovement)
    {
        if (activePlatform && ridingEnabled)
        {
            if (forceMovement || DidPlatformMove())
                this.transform.position = activePlatform.TransformPoint(activeLocalPlatformPoint);

            Quaternion change = activePlatform.transform.rotation * activeLocalPlatformRotation * Quaternion.Inverse(activeGlobalPlatformRotation);
            if (!lookOverride && !transform.parent)
            {
                change = Quaternion.FromToRotation(change * transform.up, transform.up) * change;
                transform.rotation = change * transform.rotation;
                Vector3 euler = transform.rotation.eulerAngles;
                transform.rotation = Quaternion.Euler(0, euler.y, 0);
            }
        }
    }

    /// <summary>
    /// Returns where riding would put the player without moving it. If there is no platform, riding
    /// is disabled or the platform has not moved, it returns the current position.
    /// </summary>
    public Vector3 GetPlatformPoint()
    {
        if(activePlatform && ridingEnabled && DidPlatformMove())
        {
            return activePlatform.TransformPoint(activeLocalPlatformPoint);
        }
        return transform.position;
    }

    /// <summary>
    /// Same position step as RelocateOnPlatform without the rotation. FixedUpdate calls it every
    /// physics step.
    /// </summary>
    public void RelocateOnPlatformPositionOnly(bool forceMovement)
    {
        if (activePlatform && ridingEnabled)
        {
            if (forceMovement || DidPlatformMove())
                this.transform.position = activePlatform.TransformPoint(activeLocalPlatformPoint);
        }
    }


    /// <summary>
    /// Compares the capsule bottom, y minus half the height, with sea level at the player's
    /// position. Only the dry-to-wet transition does extra work.
    /// </summary>
    void ManageSubmersion()
    {
        Vector3 cPos = transform.position;
        if (submerged)
        {
            if (cPos.y - cc.height / 2 > GMData.GMDataScript.GetSeaLevel(cPos))
            {
                submerged = false;
            }
        }
        else {
            if (cPos.y - cc.height / 2 <= GMData.GMDataScript.GetSeaLevel(cPos))
            {
                // Only the local, airborne player gets the entry adjustments below. Platform
                // rigidbody velocity is added so speed is measured in world terms.
                if (isLocalPlayer & !(cc.isGrounded || OnLadder))
                {
                    Vector3 v = cc.velocity;
                    Rigidbody rb;
                    if (activePlatform)
                    {
                        rb = activePlatform.root.GetComponent<Rigidbody>();
                    }
                    else
                    {
                        rb = null;
                    }
                    if (rb)
                    {
                        v += rb.velocity;
                    }
                    float horz = Vector3.Scale(v, flattener).magnitude;
                    // Example: v = (12, -10, 0) gives horz 12, which is above 7.5 and above 8.
                    // Downward components become half their size pointing upward and all forces
                    // shrink by 30 percent.
                    if (horz > -v.y * 0.75f && horz > 8)//if the player is falling faster horizontaly, compared to vertically, and is moving horizontaly at more than 8 units a second, apply speed boost
                    {
                        moveForce.y = Mathf.Abs(moveForce.y) / 2;
                        pushForce.y = Mathf.Abs(pushForce.y) / 2;
                        moveForce *= 0.7f;
                        pushForce *= 0.7f;
                        // If the player was still riding, setting timeOffPlatform to 2, past the
                        // 1.6 limit, ends the ride. DropPlatform then captures the platform's
                        // velocity before it is damped.
                        if (wasUsingPlatform)
                        {
                            timeOffPlatform = 2;
                            DropPlatform();
                            platformSpeed *= 0.7f;
                            wasUsingPlatform = false;
                        }
                        else {
                            platformSpeed.y = Mathf.Abs(platformSpeed.y) / 2;
                            platformSpeed *= 0.7f;
                        }
                    }
                    if (moveForce.y < 0)
                    {
                        moveForce.y /= 2;
                    }
                }
                submerged = true;
                // The splash plays at the capsule bottom only if the previous one has finished.
                if (!submergeSound.isPlaying)
                {
                    submergeSound.transform.position = transform.position - Vector3.up * cc.height / 2;
                    submergeSound.Play();
                    if (submergePS)
                    {
                        submergePS.Play();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Standing and crouched capsule heights. ManagePlayerMovement also checks against 1.24999,
    /// just under the default standing height.
    /// </summary>
    [SerializeField] float fullHeight = 1.25f;
    [SerializeField] float crouchHeight = 0.75f;

    private void OnDrawGizmosSelected()
    {
        Gizmos.DrawSphere(transform.position, cc.radius);
        Gizmos.DrawSphere(transform.position + up * (-cc.height / 2 + fullHeight - cc.radius), cc.radius);
    }


    bool wasUsingPlatform = true;

    /// <summary>
    /// True while the player must stay attached to the platform: grounded, on a ladder, or with
    /// movement overridden.
    /// </summary>
    bool ApplyPlatformMovement()
    {
        return (cc.isGrounded || OnLadder || movementOverride);
    }

    /// <summary>
    /// Exponential decay rate of moveForce in Damp. At 0.1, magnitude drops to about 90.5 percent
    /// per second.
    /// </summary>
    float airDrag = .1f;


    /// <summary>
    /// Moves the capsule height toward crouchHeight or fullHeight at crouchSpeed per second. The
    /// translate by half the change keeps the capsule bottom in place: shrinking by 0.1 lowers the
    /// centre by 0.05. The camera drops by half of the lost height, so at 0.75 it sits 0.25 below
    /// camHeight.
    /// </summary>
    void ApplyCrouch()
    {
        float desiredHeight = fullHeight * (1 - ((crouch) ? 1 : 0)) + crouchHeight * ((crouch) ? 1 : 0);
        if (cc.height != desiredHeight)
        {
            float height = cc.height;
            cc.height = Mathf.MoveTowards(cc.height, desiredHeight, crouchSpeed * Time.deltaTime);
            float dif = height - cc.height;

            transform.Translate(-dif / 2 * up);
        }
        cam.transform.localPosition = up * (camHeight - (fullHeight - cc.height) / 2);
    }

    /// <summary>
    /// Captures the platform root rigidbody's velocity at the player's position as inherited speed.
    /// Without a rigidbody, platformSpeed stays as it was.
    /// </summary>
    void DropPlatform()
    {
        if (activePlatform)
        {
            Rigidbody prb = activePlatform.root.GetComponent<Rigidbody>();
            if (prb)
            {
                platformSpeed = prb.GetPointVelocity(transform.position);
            }
        }
    }

    void ManagePlayerMovement()
    {
        gameObject.layer = 18;
        // Example: a grounded player at -0.5 climbs back to 0 over half a second, while an
        // airborne one accumulates time until 1.6 ends the ride.
        bool mustFormOntoPlatformPosition = ApplyPlatformMovement();
        if (mustFormOntoPlatformPosition)
        {
            timeOffPlatform = Mathf.Min(timeOffPlatform + Time.deltaTime, 0);
        }
        else {
            timeOffPlatform += Time.deltaTime;
        }
        mustFormOntoPlatformPosition = timeOffPlatform < 1.6f;
        // While riding, the player is carried each frame and inherited speed stays zero. On the
        // first frame past the limit, DropPlatform captures the platform's velocity once.
        if (mustFormOntoPlatformPosition)
        {
            RelocateOnPlatform(false);
            platformSpeed = Vector3.zero;
        }
        else if (!mustFormOntoPlatformPosition && wasUsingPlatform)
        {
            DropPlatform();
        }
        //platform correction and updating
        Vector3 correctedPoint = GetPlatformPoint();
        Vector3 goal = transform.position + platformSpeed * Time.fixedDeltaTime * platformMoved;
        platformCorrection = goal - correctedPoint;
        transform.position = correctedPoint;
        platformMoved = 0;
        wasUsingPlatform = mustFormOntoPlatformPosition;

        trueGrounded = false;

        float magnitude = 0;
        float maxMagnitude = 0;
        bool movingPlayer = false;

        // Turns the player by the yaw between its forward and lookDirection, measured in the
        // stabilizer's local space.
        if (stabilizeCamera)
        {
            stabilizerT.forward = lookDirection;
            transform.Rotate(0, stabilizerT.localEulerAngles.y, 0, Space.World);
        }


        // Mouse and stick yaw combined. The rotation uses a fixed 0.0167 factor rather than
        // deltaTime. A turn above 1000 times deltaTime keeps the turning animation on for 0.25
        // seconds.
        twist = UniversalInput.currentInput.GetAxis(UniversalControl.rightStickX) * controllerSensitivity + UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX) * sensitivity;
        if (Cursor.lockState == CursorLockMode.Locked && !lookOverride && !spectating)
        {
            transform.Rotate(new Vector3(0f, twist * 0.0167f, 0f));
            anim.SetFloat("sway_hor", Mathf.Lerp(anim.GetFloat("sway_hor"), twist / 600, Time.deltaTime * 7));
            if (Mathf.Abs(twist) > 1000 * Time.deltaTime)
            {
                turningAnimationTime = 0.25f;
            }
            else {
                turningAnimationTime = Mathf.MoveTowards(turningAnimationTime, 0, Time.deltaTime);
            }
        }
        else {
            turningAnimationTime = Mathf.MoveTowards(turningAnimationTime, 0, Time.deltaTime);
        }
        firstPersonBody.skeleton.SetBool("isTurning", turningAnimationTime > 0f);
        if (!movementOverride)
        {
            // Movement input counts only when chat is closed, the HUD is in hud or none, and the
            // player is not spectating.
            bool mayMove = ((!ChatManager.chatManager || !ChatManager.chatManager.chatting) && (UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.hud || UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.none) && (!spectating));
            bool isOnLadder = OnLadder;
            trueGrounded = (cc.isGrounded || isOnLadder);
            if (trueGrounded)
            {
                // When crouch is released below standing height, a capsule check from the player
                // up to where a standing capsule's top sphere would be is run against the listed
                // layers. Any hit keeps the player crouched.
                crouch = UniversalInput.currentInput.GetButton(UniversalControl.crouch);
                bool hasSpaceToUncrouch = cc.height < 1.24999f;
                if (!crouch && hasSpaceToUncrouch)
                {
                    //check if you need to stay crouched from being to close to the ceiling
                    if (Physics.CheckCapsule(transform.position, transform.position + up * (-cc.height / 2 + fullHeight - cc.radius), cc.radius,
                        1 << 6 | 1 << 9 | 1 << 10 | 1 << 11 | 1 << 12 | 1 << 19 | 1 << 20, QueryTriggerInteraction.Ignore)
                        )
                    {
                        crouch = true;
                    }
                }
                
                // The grounded velocity restarts from zero each frame. Off ladders it gets a small
                // downward part scaled by deltaTime squared.
                moveForce = zero;
                if (!isOnLadder)
                {
                    moveForce.y -= gravity * 50 * Time.deltaTime*Time.deltaTime;
                }

                if (jumpCD > 0)
                {
                    jumpCD -= Time.deltaTime;
                }

                // grad is the uphill direction along the surface, and slope is its angle in
                // degrees. Example: norm (0, 0.866, 0.5) gives grad (0, 0.5, -0.866) and slope 30.
                // Flat ground gives grad zero and slope 0. A vertical wall gives grad up and slope
                // 90, which is then treated as 0.
                Vector2 flatNorm = new Vector2(norm.x, norm.z);
                Vector2 flatDir = flatNorm.normalized;
                //magic find the gradiant
                grad = new Vector3(-flatDir.x * norm.y, Mathf.Sign(norm.y) * Mathf.Sqrt(norm.x * norm.x + norm.z * norm.z), -flatDir.y * norm.y);
                slope = 90 - Mathf.Acos(Mathf.Clamp(Vector3.Dot(grad, up), -1, 1)) * Mathf.Rad2Deg;
                if (slope >= 90) slope = 0f;
                // Slide points downhill and grows with each degree above slideStart, up to
                // maxSlide degrees.
                slide = -grad * slideMag * Mathf.Clamp(slope - slideStart, 0, maxSlide);

                if (mayMove)
                {
                    playerInput = new Vector3(UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveHorizontal), 0, UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveForward));
                }
                else
                {
                    playerInput = Vector3.zero;
                }
                magnitude = playerInput.magnitude;
                movingPlayer |= (magnitude * speedMod) > 0;
                // On a ladder, input follows the camera and the ladder axis adds vertical speed.
                // With input blocked, the player drifts upward at 0.175 of ladderSpeed. Upward
                // speed is capped at ladderSpeed.
                if (!isOnLadder)
                {
                    playerInput = transform.TransformDirection(playerInput);
                }
                else
                {
                    if (mayMove)
                    {
                        playerInput = cam.transform.TransformDirection(playerInput) + (transform.up * UniversalInput.currentInput.GetAxisRaw(UniversalControl.ladderAscDesc) * ladderSpeed);
                    }
                    else
                    {
                        playerInput = Vector3.zero+ transform.up * (ladderSpeed * 0.175f);
                    }
                    playerInput.y = Mathf.Clamp(playerInput.y, float.NegativeInfinity, ladderSpeed);
                }
                // Normalises the wanted direction, then smooths it from last frame's direction at
                // acceleration per second.
                playerInput.Normalize();
                playerInput = Vector3.MoveTowards(lastMove, playerInput, acceleration * Time.deltaTime);
                lastMove = playerInput;
                // Cosine between the horizontal move and the horizontal uphill direction: 1 is
                // straight uphill, -1 straight downhill.
                float alignment = Vector3.Dot(Vector3.Scale(playerInput, flattener).normalized, Vector3.Scale(grad, flattener).normalized);

                // Only tilted ground off ladders uses the slope curves. Perfectly flat ground
                // (norm.y of 1) clears slide and slope slowdown.
                if (!isOnLadder && norm.y < 1 && norm.y > -1)
                {
                    slopeSlow = alignmentSlowCurve.Evaluate(alignment);
                    slopeSlow *= slopeSlowCurve.Evaluate(Vector3.Angle(norm, up));
                    slopeSlow = Mathf.Clamp01(slopeSlow);
                    // On ground with norm.y above 0.4 and slope under 55, the vertical component
                    // makes the move follow the surface plane. The absolute value keeps it zero or
                    // downward whichever way the player walks.
                    if ((Mathf.Abs(norm.y) > 0.4f) && (slope < 55))
                    {
                        playerInput.y = -Mathf.Abs((playerInput.x * norm.x + playerInput.z * norm.z) / norm.y);
                    }
                }
                else
                {
                    slide = Vector3.zero;
                    dSlide = Vector3.zero;
                    slopeSlow = 0;
                }

                // Dot of the look and move directions. Mathf.Lerp clamps t, so at -0.5 or above
                // the factor is 1. At -0.75 it is halfway, and at -1, straight backward, it is
                // backPedalSlow.
                Vector3 lookDir = cam.transform.forward;
                directionModifier = lookDir.x * playerInput.x + lookDir.z * playerInput.z;
                directionModifier = Mathf.Lerp(1, backPedalSlow, (directionModifier + 0.5f) / -0.5f);
                // Crouching multiplies speed by 0.4 (0.6 × 0 + 0.4). Standing multiplies it by 1.
                playerInput *= speedMax * speedMod * directionModifier * (1 - slopeSlow) * damageSlow * (0.6f * (crouch ? 0 : 1) + 0.4f);
                playerInput *= isOnLadder ? 1 : ladderSlow;

                // Above 47 degrees of slope the vertical jump shrinks by the cosine of four times
                // the excess, capped at 10 degrees. Sideways push follows the normal's sign.
                // Example: at 57 degrees, vertical speed is jumpSpeed × 0.766 and each horizontal
                // axis gets about jumpSpeed × 0.0175.
                if (UniversalInput.currentInput.GetButton(UniversalControl.jump) && !isOnLadder && mayMove && speedMod > 0 && jumpCD <= 0)
                {
                    moveForce.y = jumpSpeed * Mathf.Clamp01(Mathf.Cos(Mathf.Clamp(slope - 47, 0, 10) * 4 * Mathf.Deg2Rad));
                    moveForce.x += Mathf.Sign(norm.x) * jumpSpeed * Mathf.Sin(Mathf.Clamp(slope - 47, 0, 30) * 0.1f * Mathf.Deg2Rad);
                    moveForce.z += Mathf.Sign(norm.z) * jumpSpeed * Mathf.Sin(Mathf.Clamp(slope - 47, 0, 30) * 0.1f * Mathf.Deg2Rad);
                    playerInput = Vector3.zero;
                    lastMove = Vector3.zero;
                    jumpCD = 0.2f;
                }


            }
            else if (!cc.isGrounded)
            {
                slopeSlow = 0;
                slide.y = 0;
                dSlide.y = 0;
                Vector3 airMove = Vector3.zero;
                // Vertical ground input left over from the last grounded frame is moved into
                // moveForce once, so a walk-off keeps its downward motion.
                if (playerInput.y != 0)
                {
                    moveForce.y += playerInput.y;
                    playerInput.y = 0;
                }
                if (mayMove)
                {
                    airMove = new Vector3(UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveHorizontal), 0, UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveForward));
                }
                airMove.Normalize();
                airMove = transform.TransformDirection(airMove);
                // Air control eases toward input at airAcceleration, is divided by 1.5, and
                // ignores the slope and crouch factors.
                lastMove = airMove = Vector3.MoveTowards(lastMove, airMove, airAcceleration * Time.deltaTime);
                Vector3 lookDir = cam.transform.forward;
                movingPlayer = true;
                directionModifier = lookDir.x * airMove.x + lookDir.z * airMove.z;
                directionModifier = Mathf.Lerp(1, backPedalSlow, (directionModifier + 0.5f) / -0.5f);
                airMove = airMove * speedMax * speedMod * directionModifier / 1.5f * damageSlow;

                // maxMagnitude, which feeds the skeleton's speed, is only set in the air branch
                // and stays 0 on the ground.
                maxMagnitude = Mathf.Max(maxMagnitude, airMove.magnitude);

                playerInput.x = airMove.x;
                playerInput.z = airMove.z;
            }
            ApplyCrouch();
            if (activePendulum)
            {
                ApplyPendulumForces();
            }
            // Dividing deltaTime by fixedDeltaTime makes slideGain a rate per physics step.
            dSlide = Vector3.MoveTowards(dSlide, slide, ((!cc.isGrounded) ? slideGain / 10 : slideGain) * Time.deltaTime / Time.fixedDeltaTime);
            float oldMoveMagnitude = moveForce.magnitude;
            oldMoveMagnitude = Damp(oldMoveMagnitude, 0, airDrag, Time.deltaTime);
            moveForce = moveForce.normalized * oldMoveMagnitude;
            if (!isOnLadder)
            {
                // Gravity is halved while submerged. Ladders get no gravity.
                moveForce.y -= gravity * Time.deltaTime*(!submerged?Time.deltaTime:Time.deltaTime/2);
            }
            // All velocities are scaled by deltaTime. translations and platformCorrection are
            // already distances and are added unscaled.
            Vector3 v = (moveForce + playerInput + oneFrameForce + dSlide + pushForce) * Time.deltaTime;
            v += translations;
            translations = Vector3.zero;
            v += platformCorrection;// no time delta because it is pre multiplied
            bool wasGrounded = cc.isGrounded;
            cc.Move(v);
            // A landing in this move starts a camera bob sized by the vertical speed of the move.
            if (!wasGrounded && cc.isGrounded)
            {
                AddBob(v.y / Time.deltaTime);
            }
            ApplyBob();
        }
        // The factor 1 - 0.025^dt makes easing independent of frame rate: after one second the
        // walking value has covered 97.5 percent of the gap.
        anim.SetFloat(walkingAnimationHash, Mathf.Lerp(anim.GetFloat(walkingAnimationHash), magnitude * speedMod + 0.1f, 1 - Mathf.Pow(0.025f, Time.deltaTime)));
        firstPersonBody.setWalkingState(movingPlayer);
        firstPersonBody.skeleton.SetFloat("speed", maxMagnitude);
        // Re-caching the platform-relative pose after the move means the next frame's
        // DidPlatformMove only reports the platform's own motion.
        GetPlatformRelativePosition();
        gameObject.layer = 17;
        oneFrameForce = zero;
        // cc.Move above already fired this frame's collision callbacks. If none of them took the
        // normal, it falls back to up for the next frame.
        if (takeAnyNorm)
        {
            norm = up;
        }
        // pushForce decays toward zero by pushForceDecay per physics step's worth of time.
        pushForce = Vector3.MoveTowards(pushForce, zero, pushForceDecay / Time.fixedDeltaTime * Time.deltaTime);
        takeAnyNorm = true;
        if (dealtFD > 0)
        {
            dealtFD -= Time.deltaTime;
        }
    }

    public bool Grounded()
    {
        return trueGrounded;
    }

    /// <summary>
    /// Exponential approach from current toward target. Example: d = 0.1 and dt = 1 give t = 1 -
    /// e^-0.1, about 0.095.
    /// </summary>
    float Damp(float current, float target, float d, float dt)
    {
        return Mathf.Lerp(current, target, 1 - Mathf.Exp(-d * dt));
    }

    /// <summary>
    /// Only when the player is beyond pendulumLength: any moveForce along pendulumVector is
    /// projected out, then a pull against the vector removes 10 percent of the overshoot per frame.
    /// Example: length 5 and distance 6 give a 0.1-unit correction this frame.
    /// </summary>
    void ApplyPendulumForces()
    {

        float v = pendulumVector.magnitude;
        if (v > pendulumLength)
        {
            if (Vector3.Dot(-pendulumVector, moveForce) < 0)
            {
                moveForce = Vector3.ProjectOnPlane(moveForce, pendulumVector.normalized);
            }

            float targDist = v - pendulumLength;
            Vector3 off = pendulumVector.normalized * targDist;
            moveForce -= off / Time.deltaTime * 0.1f;
        }
    }


    /// <summary>
    /// Stands up instantly with no ceiling check, unlike the gradual path in ApplyCrouch.
    /// </summary>
    public void Uncrouch()
    {
        crouch = false;
        cc.height = fullHeight;
        cam.transform.localPosition = up * camHeight;
    }

    /// <summary>
    /// ApplyCrouch resets the camera position earlier each frame, so this offset is added to a
    /// fresh base and does not pile up. Bobbing ends once bobTime passes maxBobTime.
    /// </summary>
    void ApplyBob()
    {
        if (!bobbing) return;
        if (bobTime > maxBobTime)
        {
            bobTime = 0;
            bobbing = false;
            return;
        }
        bobTime += Time.deltaTime;
        float lerper = bobbingCurve.Evaluate(bobTime);
        fpam.a.SetFloat("bob", lerper);
        cam.transform.localPosition += Vector3.Lerp(noBob, maxBob, lerper);
    }

    /// <summary>
    /// Only landing speeds of -3 or faster start a bob. The depth is speed × 0.1 (maxBobTime / 4)
    /// clamped to -0.5..0. For example, -4 gives -0.4 and -8 is clamped to -0.5. A bob already
    /// running is not restarted.
    /// </summary>
    void AddBob(float magnitude)
    {
        if (!bobbing)
        {
            //check if the player is falling fast enough to have force applied
            if (magnitude <= -3)
            {
                magnitude *= maxBobTime / 4;
                bobbing = true;
                maxBob.y = Mathf.Clamp(magnitude, maxBobMagnitude, 0);
            }
        }
    }

    /// <summary>
    /// Runs on remote copies on a client and pushes the local player horizontally away from this
    /// one. The push is (radius - distance) × pushMagnitude. Example: radius 1 and distance 0.4
    /// give 0.6 × pushMagnitude. At exactly zero distance the normalised vector is zero and nothing
    /// is pushed.
    /// </summary>
    void PushOutOfOtherPlayers()
    {
        if (!localPC) return;
        if (hpModule.dead) return;
        Vector3 v = transform.position - localPC.transform.position;
        squareDistanceFromPlayer = v.sqrMagnitude;
        if (Mathf.Abs(v.y) > height) return;
        v.y = 0;
        if (v.magnitude < radius)
        {
            v = (((v.normalized * radius) - Vector3.ClampMagnitude(v, radius)) * pushMagnitude);
            v.y = 0;
            localPC.oneFrameForce -= v;
        }
    }

    /// <summary>
    /// Zeroes every velocity term and the platform timer so the next move starts from rest.
    /// </summary>
    public void ResetForces()
    {
        pushForce = Vector3.zero;
        moveForce = pushForce;
        playerInput = pushForce;
        oneFrameForce = pushForce;
        dSlide = pushForce;
        platformCorrection = pushForce;
        timeOffPlatform = 0;
    }

    public delegate void PlayerEnteredCellCallback(playercontrol pc);
    public PlayerEnteredCellCallback playerEnteredCellEventHandler;
    public Vector2Int currentCell;
    /// <summary>
    /// Set to 1 by FixedUpdate. ManagePlayerMovement uses it and clears it, so inherited platform
    /// speed is applied once per physics step.
    /// </summary>
    int platformMoved = 0;
    /// <summary>
    /// Runs on the server or the local player, and only after loading has finished. Cell offsets
    /// are turned into world units at 1024 per cell, and re-registration waits while the player is
    /// within 600 units of the last cell's origin on both axes. lastCell is not updated on those
    /// early returns, so a later call tries again.
    /// </summary>
    public void TrackCell()
    {
        if (!isServer && !isLocalPlayer)
            return;
        if (!cmds.completelyLoadedIn)
            return;
        currentCell = CellManager.cellManager.GetCellOfPosition(transform.position);
        if (currentCell == lastCell)
            return;
        Vector2Int cellOffset = lastCell - CellManager.cellManager.currentCell;
        Vector3 diffOrigin = transform.position - new Vector3(1024f * cellOffset.x, 0, 1024f * cellOffset.y);
        if (Mathf.Abs(diffOrigin.x) < 600f && Mathf.Abs(diffOrigin.z) < 600f)
            return;
        if (isServer | isLocalPlayer)
        {
            Vector2Int delta = Vector2Int.zero;
            nearbyCells.Clear();

            var cellsToUnregister = new HashSet<Vector2Int>();

            for (delta.x = -nearbyRange; delta.x <= nearbyRange; delta.x++)
            {
                for (delta.y = -nearbyRange; delta.y <= nearbyRange; delta.y++)
                {
                    // Keeps cells with |dx| + |dy| at most 2, a diamond of 13 cells around the
                    // player. The same shape around lastCell lists candidates to drop.
                    if (Mathf.Abs(delta.x) + Mathf.Abs(delta.y) < (nearbyRange * 2) - 1)
                    {
                        nearbyCells.Add(currentCell + delta);
                        cellsToUnregister.Add(lastCell + delta);
                    }
                }
            }

            foreach (Vector2Int v in nearbyCells)
            {
                CellManager.cellManager.RegisterPlayerNearbyCell(this, v);
            }

            // Only old cells missing from the new diamond are unregistered, so overlapping cells
            // stay registered.
            foreach (Vector2Int v in cellsToUnregister)
            {
                if (!nearbyCells.Contains(v))
                {
                    CellManager.cellManager.UnregisterPlayerNearbyCell(this, v);
                }
            }
        }
        playerEnteredCellEventHandler?.Invoke(this);
        lastCell = currentCell;
    }

    /// <summary>
    /// Submersion and cell tracking run on every instance. Movement, reload timing, menus and the
    /// spectate toggle run only for the local player. Remote copies on a client only do player
    /// separation.
    /// </summary>
    void Update()
    {
        ManageSubmersion();
        if (isLocalPlayer)
        {
            ManagePlayerMovement();

            if (reloadTimer < reloadTime)
            {
                reloadTimer += Time.deltaTime;
            }
            ManipulateMenus();
            if (GMData.GMDataScript.GameMode == GameModesData.GameModes.sand || hpModule.isMod)
            {
                if (UniversalInput.currentInput.GetButtonDown(UniversalControl.spectate) && GMData.GMDataScript.matchStarted && (!ChatManager.chatManager || !ChatManager.chatManager.chatting))
                {
                    if (spectating)
                    {
                        if (GMData.GMDataScript.matchStarted)
                            releaseControls();
                    }
                    else if (!movementOverride)
                    {
                        lockControls();
                    }
                }
            }
        }
        else if (isClient)
        {
            PushOutOfOtherPlayers();
        }
        TrackCell();
    }

    void LateUpdate()
    {
        if (isLocalPlayer)
        {
            ManipulateTools();
        }
    }

    /// <summary>
    /// Carries the player with the platform every physics step and marks that a step happened for
    /// ManagePlayerMovement.
    /// </summary>
    void FixedUpdate()
    {
        if (isLocalPlayer)
        {
            RelocateOnPlatformPositionOnly(false);
            platformMoved = 1;
        }
    }

    /// <summary>
    /// The menu key works even while a UI element is selected. The map, objectives and scoreboard
    /// keys are ignored while an active UI element holds selection. Pressing a panel's key again
    /// switches to menusOffHUD.
    /// </summary>
    public void ManipulateMenus()
    {
        if (!ChatManager.chatManager || !ChatManager.chatManager.chatting)
        {
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.openMenus))
            {
                if (UI_HUDManager.HUDCanvas.menusOn)
                {
                    menusOff();
                }
                else
                {
                    menusOn();
                }
            }
            GameObject selected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            if (selected && selected.activeInHierarchy) return;
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.openMap))
            {
                if (UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.map)
                {
                    menusOff();
                }
                else
                {
                    UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.map;
                }
            }
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.openObjective))
            {
                if (UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.objectives)
                {
                    menusOff();
                }
                else
                {
                    UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.objectives;
                }
            }
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.openPlayers))
            {
                if (UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.scoreboard)
                {
                    menusOff();
                }
                else
                {
                    UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.scoreboard;
                }
            }
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.openContextMenu))
            {
                contextMenuActivated?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Tool input is ignored outside the hud and none states, while spectating, or while the brain
    /// is channelling. Equipping needs both animator layers idle, or layer 0 raising or moving into
    /// a raising state.
    /// </summary>
    public void ManipulateTools()
    {
        if ((UI_HUDManager.HUDCanvas.huds != UI_HUDManager.HudState.hud && UI_HUDManager.HUDCanvas.huds != UI_HUDManager.HudState.none) || spectating || brain.channelling)
        {
            return;
        }
        bool idle = anim.GetCurrentAnimatorStateInfo(0).IsTag("idle") && anim.GetCurrentAnimatorStateInfo(1).IsTag("idle");
        bool mayEquip = idle || anim.GetCurrentAnimatorStateInfo(0).IsTag("raising") || (anim.IsInTransition(0) && anim.GetNextAnimatorStateInfo(0).IsTag("raising"));
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.unequip) && Cursor.lockState == CursorLockMode.Locked && !lookOverride && mayEquip)
        {
            inventory.startEquipLoop(-1);
        }
        if (mayEquip && UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) != 0)
        {
            inventory.NextTool((UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) > 0) ? 1 : -1);
        }
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.equipTool1) && Cursor.lockState == CursorLockMode.Locked && !lookOverride && mayEquip)
        {
            if (UniversalInput.currentInput.GetButton(UniversalControl.dropItem))
            {
                inventory.StartDropTool(0);
            }
            else
            {
                inventory.startEquipLoop(0);
            }
        }
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.equipTool2) && Cursor.lockState == CursorLockMode.Locked && !lookOverride && mayEquip)
        {
            if (UniversalInput.currentInput.GetButton(UniversalControl.dropItem))
            {
                inventory.StartDropTool(1);
            }
            else
            {
                inventory.startEquipLoop(1);
            }
        }
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.equipTool3) && Cursor.lockState == CursorLockMode.Locked && !lookOverride && mayEquip)
        {
            if (UniversalInput.currentInput.GetButton(UniversalControl.dropItem))
            {
                inventory.StartDropTool(2);
            }
            else
            {
                inventory.startEquipLoop(2);
            }
        }

        // With no active tool, right click calls the unarmed strike's PrimaryAtk and left click
        // its SecondaryAtk.
        if (UniversalInput.currentInput.GetButton(UniversalControl.rightClick) && reloadTimer >= reloadTime && !lookOverride && !Cursor.visible)
        {
            if (activeTool)
                activeTool.SecondaryAtk();
            else
                unarmedStrike.PrimaryAtk();
        }
        if (UniversalInput.currentInput.GetButton(UniversalControl.leftClick) && reloadTimer >= reloadTime && !lookOverride && !Cursor.visible)
        {
            if (activeTool)
                activeTool.PrimaryAtk();
            else
                unarmedStrike.SecondaryAtk();
        }
        if (UniversalInput.currentInput.GetButton(UniversalControl.tertiaryAttack) && reloadTimer >= reloadTime && activeTool != null && !lookOverride && !Cursor.visible)
        {
            activeTool.TertiaryAtk();
        }
        // A long reload also needs both animator layers idle.
        if (UniversalInput.currentInput.GetButton(UniversalControl.reload) && activeTool && idle && reloadTimer >= reloadTime)
        {
            activeTool.LongReload();
        }
    }
    /// <summary>
    /// Restores whatever HUD state the canvas keeps in menusOffHUD.
    /// </summary>
    public void menusOff()
    {
        if (UI_HUDManager.HUDCanvas)
        {
            UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HUDCanvas.menusOffHUD;
        }
    }
    public void menusOn()
    {
        if (UI_HUDManager.HUDCanvas)
        {
            UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.menus;
        }
    }

    /// <summary>
    /// Removes the detached splash sound and the turret body, which are not children of this
    /// player. It then unregisters cells on the server. Setting the ship properties to null runs
    /// their setters, which unsubscribe the destroy callbacks.
    /// </summary>
    public void OnDestroy()
    {
        if (submergeSound)
        {
            Destroy(submergeSound.gameObject);
        }

        if (turretBody)
        {
            Destroy(turretBody.gameObject);
        }

        if (isLocalPlayer)
        {
            SettingsMenu.SettingsUpdateEvent -= SettingsChanged;
        }

        if (NetworkServer.active && CellManager.cellManager)
        {
            foreach (Vector2Int v in nearbyCells)
            {
                CellManager.cellManager.UnregisterPlayerNearbyCell(this, v);
            }
        }

        homeShip = null;
        originalHomeShip = null;
        playerEnteredCellEventHandler = null;
    }

    /// <summary>
    /// Called during cc.Move for each hit. A ceiling hit (normal.y below -0.1) stops upward speed,
    /// and any hit cancels pushForce. Fall damage is the curve at the downward speed, including
    /// push when airborne. It applies only above 1 and outside the 3-second cooldown, locally and
    /// through a command. The most upward-facing normal of the frame is kept for slope maths.
    /// </summary>
    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        Vector3 hitNorm = hit.normal;
        float usedSpeed = moveForce.y;
        if (!cc.isGrounded)
        {
            usedSpeed += pushForce.y;
        }
        if (hitNorm.y < -0.1f)
        {
            moveForce.y = Mathf.Clamp(moveForce.y, float.NegativeInfinity, 0);
        }
        if (pushForce != Vector3.zero)
        {
            moveForce.y = 0;
        }
        pushForce = Vector3.zero;
        fallDmg = (int)fallDamageCurve.Evaluate(-usedSpeed);
        if (fallDmg > 1 && dealtFD <= 0)
        {
            dealtFD += 3;
            cmds.CmdSendPlayerDamage(fallDmg, gameObject);
            hpModule.hp -= fallDmg;
        }
        Vector3 hitNormXZ = hit.normal;
        if (hitNormXZ.y > norm.y || takeAnyNorm)
        {
            if (takeAnyNorm)
            {
                takeAnyNorm = false;
            }
            norm = hitNormXZ;
        }
    }
}
