/*
 * Lets one player pilot the ship from this part. Activate sends a mount request to the server;
 * Mount then binds the local player, or RemoteMount records another client's pilot, and Dismount
 * and RemoteDismount undo these. On instances where sm is a client, each frame reads the local
 * pilot's input into sm's player-input thrust, turn, lift and weapon-group fire flags, cycles the
 * selected turnable with the mouse wheel and handles crew orders. Every such instance also drives
 * the station and wheel animators and the rider's sway from sm's state. Disabling or rebuilding
 * the part removes the station from, or re-adds it to, sm.sProps.controlStations, and ship
 * destruction forces a dismount.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class controlStation : Activatable
{
    
    public playercontrol user;
    public bool isActive;
    public Transform wheel;
    public Animator a;
    [SerializeField] private Animator wheelAnim;
    [SerializeField] private Transform windDirectionIndicator;
    /// <summary>
    /// Animator parameter hashes, computed once in Awake so the per-frame SetBool and SetFloat
    /// calls skip string lookups.
    /// </summary>
    private int g1;
    private int g2;
    private int g3;
    private int g4;
    private int wheelHash;
    private int fThrustHash;
    private int uThrustHash;
    private int groupHash;
    #region Toggle Steering Variables

    /// <summary>
    /// Set by Mount and cleared on the next handled Update, so the activate press that mounted the
    /// station is not also read as a dismount.
    /// </summary>
    private bool activationFrame;
    /// <summary>
    /// Local steering values in the range -1..1. In incremental mode they accumulate input; on
    /// instances without authority, Update eases them toward sm's values so the wheel animation
    /// follows.
    /// </summary>
    private float fThrust;
    private float vTurn;
    private float uLift;
    /// <summary>
    /// Piloting time in seconds; every 3 seconds, Update reports speed times 3 to the
    /// distance-piloted challenge.
    /// </summary>
    private float distanceTimer;

    #endregion
    #region Steering Variables
    

    /// <summary>
    /// In toggle mode, held keys set full input and released keys zero it. In incremental mode,
    /// values ramp at adjustmentSpeed per second and hold when the keys are released.
    /// </summary>
    private enum SteeringMode
    {
        toggle,
        incremental
    }
    [SerializeField] private SteeringMode steeringMode;
    /// <summary>
    /// The selected entry of availableTurnables. By the switches below, its index also picks the
    /// fire flag: 0 port, 1 starboard, 2 forward, 3 aft.
    /// </summary>
    [SerializeField] private Turnable activeTurnable;
    private int activeTurnableIndex = 0;
    [SerializeField] private Turnable[] availableTurnables;
    [TextArea][SerializeField] private string toolTipString = "1234: Activate Weapon Groups\nWASD+Shift/Space: Control Ship\nQ: Issue Orders";
    [SerializeField] private float adjustmentSpeed = 0.25f;
    /// <summary>
    /// The index held before the latest wheel scroll, used to release that group's fire flag while
    /// the fire button stays down; -1 matches no group.
    /// </summary>
    private int lastActiveTurnableIndex = -1;
    #endregion
    #region Embodiment Variables
    [SerializeField] private Rideable rideable;
    /// <summary>
    /// Rest position of the rideable body anchor, captured in Awake. Sway is added to this base
    /// each frame, so offsets never pile up.
    /// </summary>
    private Vector3 defaultPlayerPosition;
    /// <summary>
    /// The rigidbody's velocity at this station's position, sampled in FixedUpdate and used only
    /// for rider sway.
    /// </summary>
    private Vector3 acceleration;
    [SerializeField] AnimationCurve swaySoftener;
    [SerializeField] private float swayMagnitude = 0.05f;
    [SerializeField] private float maxSway = 0.1f;
    [SerializeField] private Vector3 swayScale = Vector3.one;
    #endregion

    /// <summary>
    /// True when sm is not a client; Update then returns at once, so such an instance runs no
    /// input, UI or animation.
    /// </summary>
    bool serverMode;

    
    [SerializeField] AudioSource groupChangeAudio;
    /// <summary>
    /// Cooldown in seconds between wheel-driven group changes: ChangeActiveTurnable sets it to 0.2,
    /// and GetGunnerInput counts it down.
    /// </summary>
    float scrollDelay = 0;
    /// <summary>
    /// Records that left click went down while piloting, so that release can clear the active
    /// group's fire flag and a group change can move the held fire to the new group.
    /// </summary>
    bool fireButtonDown;
    /// <summary>
    /// Set when the crew-orders key goes down; orders are issued on its release.
    /// </summary>
    bool ordersWentDown;

    /// <summary>
    /// Cleared when quality rises above 2, which also disables the animator; Update turns both back
    /// on once quality drops below 3.
    /// </summary>
    bool playingAnimation = true;

    /// <summary>
    /// Subscribes to sp's initialize, disable/rebuild and sync-state callbacks. Setup that needs
    /// sm's properties waits for initProps.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        g1 = Animator.StringToHash("g1");
        g2 = Animator.StringToHash("g2");
        g3 = Animator.StringToHash("g3");
        g4 = Animator.StringToHash("g4");
        wheelHash = Animator.StringToHash("wheel");
        fThrustHash = Animator.StringToHash("fThrust");
        uThrustHash = Animator.StringToHash("uThrust");
        groupHash = Animator.StringToHash("SelectedGroup");
        sp.initialize += initProps;
        sp.SubscribeDisableRebuild(disableSpecial, ReinstateSelf);
        sp.syncState += SyncState;
        if(rideable)
        {
            defaultPlayerPosition = rideable.bodyAnchor.localPosition;
        }
    }
    #region Initialization functions
    /// <summary>
    /// Adds a pilot entry carrying the user's network id, and only while someone is mounted, so a
    /// state sync also carries the current pilot.
    /// </summary>
    private void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        if(user)
        {
            syncMessage.AddEntry(sp.partNum, shipPart.BUILDABLE_SYNC_TYPE.MsgSetPilot, user.GetComponent<NetworkIdentity>().netId.Value);
        }
    }
    /// <summary>
    /// Registers this station in sm.sProps and restores the selected turnable from sp.groupNum.
    /// That index must lie within availableTurnables, or the array access throws.
    /// </summary>
    public void initProps()
    {
        sm.sProps.controlStation = gameObject;
        sm.sProps.controlStations.Add(this);
        if (!sm.isClient) { serverMode = true; }
        if (availableTurnables.Length>0)
        {
            activeTurnableIndex = sp.groupNum;
            activeTurnable = availableTurnables[activeTurnableIndex];
            wheelAnim.SetInteger(groupHash, activeTurnableIndex);
        }
        sm.shipDestroyedCallback += OnShipDestroyed;
    }

    /// <summary>
    /// A local pilot goes through the full Dismount, which also restores HUD, camera and AI
    /// override; any other pilot only has its remote state cleared.
    /// </summary>
    private void OnShipDestroyed(shipManager sm)
    {
        if(user)
        {
            if(user.isLocalPlayer)
            {
                Dismount();
            }
            else
            {
                RemoteDismount(user);
            }
        }
    }

    #endregion

    #region Activatable implementation

    /// <summary>
    /// Prompt for the interaction UI: station free, mounted by the local player, or taken by
    /// someone else.
    /// </summary>
    public override string GetNote()
    {
        if(user==null)
        {
            return "E: Pilot Airship";
        }
        else if(user==playercontrol.localPC)
        {
            return "E: Dismount";
        }
        else
        {
            return "Busy";
        }
    }

    /// <summary>
    /// Does not mount directly; it only asks the server to mount this part number. It refuses while
    /// the player's movement is overridden, as it is after any Mount.
    /// </summary>
    public override bool Activate(playercontrol activator)
    {
        if(activator.movementOverride)
        {
            return false;
        }
        else
        {
            activator.cmds.CmdWheelMountRequest(sm.gameObject, sp.partNum);
            return true;
        }
    }

    /// <summary>
    /// Tells the server first, then cleans up locally. user must be set here, since its commands
    /// are used.
    /// </summary>
    public override void Deactivate(playercontrol activator)
    {
        user.cmds.CmdWheelDismount(sm.gameObject, sp.partNum, user.gameObject);
        Dismount();
    }

    /// <summary>
    /// Allied teams and players whose original home ship is this one channel at normal speed.
    /// Anyone else gets enemyTeamChannelSpeedMultiplier, and with no sm the multiplier is 1.
    /// </summary>
    public override float GetConditionalChannelSpeedMultiplier(playercontrol pc)
    {
        if(sm)
        {
            if(GMData.GMDataScript.AreTeamsAllied(pc.hpModule.team, sm.team))
            {
                return 1;
            }
            if(pc.originalHomeShip == sm.gameObject)
            {
                return 1;
            }
            return enemyTeamChannelSpeedMultiplier;
        }
        return 1f;
    }

    #endregion

    #region Local Player Control

    /// <summary>
    /// Local-side mount. It hides the arms and crosshair dot, moves the player onto this platform,
    /// takes ownership of the ship and raises sm.overrideAI. Dismount lowers overrideAI again, so
    /// the two must be called in pairs.
    /// </summary>
    public void Mount(GameObject activator)
    {
        activationFrame = true;
        user = activator.GetComponent<playercontrol>();
        CrosshairManager.crosshair.ToggleDot(false);
        ordersWentDown = false;
        isActive = true;
        playerHP pHp = user.hpModule;
        pHp.lastPilotedShip = sm;
        user.movementOverride = true;
        user.fpam.a.SetBool("hideArms", true);
        // Fixed seat offset in station space: 0.9 up and 0.75 forward of the wheel.
        user.transform.position = transform.TransformPoint(new Vector3(0, 0.9f, 0.75f));
        user.activePlatform = transform;
        user.GetPlatformRelativePosition();
        user.brain.activePart = gameObject;
        user.stabilizeCamera = user.freeLookOnControlStations;
        user.inventory.setActiveTool(-1);
        user.CmdGiveOwnership(sm.gameObject);
        sm.pilot = user.gameObject;
        // Except on a player fortress, mounting a ship of another team counts as a hijack, and the
        // ship is switched to the pilot's team on the server as well.
        if (!sm.playerFortress)
        {
            if (pHp.team != sm.team)
            {
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.airshipHijacks, 1);
            }
            sm.team = pHp.team;
            user.cmds.CmdSetShipTeam(sm.gameObject);
        }
        sm.overrideAI++;
        // Seeds player input from sm's current fire flags, so groups that were already firing keep
        // firing after the mount.
        sm.playerInputFireAft = sm.fireAft;
        sm.playerInputFireForward = sm.fireForward;
        sm.playerInputFirePort = sm.firePort;
        sm.playerInputFireStarboard = sm.fireStarboard;

        CrosshairManager.crosshair.SetToolTip(toolTipString, 5f, false);

        // The orders menu starts from sm's current crew orders and targeting aggression.
        UI_HUDManager.HUDCanvas.lastOrderApplied = (int)sm.crewOrders;
        UI_HUDManager.HUDCanvas.lastTargettingApplied = (int)sm.targetingAggression;

        if(CrosshairManager.crosshair.showToolTips)
        {
            DMManager.mainMenu.defaultControlsPilot.SetActive(true);
            DMManager.mainMenu.defaultControlsMan.SetActive(false);
        }
        scrollDelay = 0f;

        if(rideable)
        {
            rideable.MountLocalPlayer();
        }
    }

    /// <summary>
    /// Local-side cleanup. On a server instance that has a local player, user is replaced by that
    /// player first, so the local player's state is what gets restored.
    /// </summary>
    public void Dismount()
    {
        if(sm.isServer)
        {
            if(playercontrol.localPC)
            {
                user = playercontrol.localPC;
            }
        }
        isActive = false;
        if (CrosshairManager.crosshair)
        {
            CrosshairManager.crosshair.ToggleDot(true);
        }
        // Ends any channel on the active turnable while user is still known and before movement
        // control is handed back.
        if(activeTurnable && activeTurnable.channelled && user)
        {
            user.brain.EndChannel();
        }
        if(user)
        {
            user.movementOverride = false;
            user.ridingEnabled = true;
            user.fpam.a.SetBool("hideArms", false);
            user.brain.activePart = null;
            user.hpModule.lastPilotedShip = null;
            user.camCon.ReturnFace();
            // Re-anchors the player where they stand, relative to the ship's transform.
            user.SnapToPosition(user.transform.position, sm?.transform);
            user.stabilizeCamera = false;
            fireButtonDown = false;
        }
        user = null;
        // Balances the increment made in Mount.
        sm.overrideAI--;
        if(UI_HUDManager.HUDCanvas)
        {
            UI_HUDManager.HUDCanvas.HideOrdersMenu(false);
        }
        if(CrosshairManager.crosshair && CrosshairManager.crosshair.showToolTips)
        {
            DMManager.mainMenu.defaultControlsPilot.SetActive(false);
            DMManager.mainMenu.defaultControlsMan.SetActive(true);
        }

        if(rideable)
        {
            rideable.DismountUser();
        }
    }

    #endregion

    #region Remote Control

    /// <summary>
    /// Mirrors a mount made by another player. It records the pilot and sets the piloting flag, but
    /// leaves local input, UI and the AI override alone.
    /// </summary>
    public void RemoteMount(playercontrol pc)
    {
        sm.pilot = pc.gameObject;
        user = pc;
        isActive = true;
        pc.hpModule.piloting = true;
        if(rideable)
        {
            rideable.MountRemotePlayer(pc);
        }
    }

    /// <summary>
    /// Clears the pilot first. Then, if the player object still exists, its synced position is
    /// snapped to where it now stands.
    /// </summary>
    public void RemoteDismount(playercontrol pc)
    {
        user = null;
        isActive = false;
        if(pc)
        {
            pc.hpModule.piloting = false;
            pc.cmds.positionSync.SnapToPosition(pc.transform.position, pc.transform.rotation);
            if (rideable)
            {
                rideable.DismountUser();
            }
        }
    }
    #endregion
    #region Destruction and Repair Functions

    /// <summary>
    /// Runs when the part is disabled. It drops the station from sm's list and removes whoever is
    /// piloting, in the same way as OnShipDestroyed.
    /// </summary>
    private void disableSpecial()
    {
        sm.sProps.controlStations.Remove(this);
        if(user)
        {
            if(user.isLocalPlayer)
            {
                Dismount();
            }
            else
            {
                RemoteDismount(user);
            }
        }
    }

    /// <summary>
    /// Runs on rebuild, undoing the removal made in disableSpecial.
    /// </summary>
    private void ReinstateSelf()
    {
        sm.sProps.controlStations.Add(this);
    }

    #endregion Destruction and Repair Functions

    #region Steering controls
    /// <summary>
    /// Brake takes priority: while it is held, all three values ease toward zero and neither
    /// steering mode runs that frame.
    /// </summary>
    protected void SetSteeringValues()
    {
        if(Brake())
        {

        }
        else
        {
            switch (steeringMode)
            {
                case SteeringMode.toggle:
                    ToggleSteering();
                    break;
                case SteeringMode.incremental:
                    ContinuousSteering();
                    break;
            }
        }
    }

    /// <summary>
    /// A channel on the old turnable is ended and then restarted on the new one, so a held channel
    /// follows the selection. If the fire button is held, the old group's fire flag is cleared and
    /// the new group's is set, moving fire to the newly selected side.
    /// </summary>
    private void ChangeActiveTurnable()
    {
        bool isChanneling = false;
        if(activeTurnable.channelling)
        {
            user.brain.EndChannel();
            isChanneling = true;
        }
        activeTurnable = availableTurnables[activeTurnableIndex];
        if (isChanneling)
        {
            activeTurnable.TryActivate(user);
        }
        wheelAnim.SetInteger(groupHash, activeTurnableIndex);
        if (fireButtonDown)
        {
            switch (lastActiveTurnableIndex)
            {
                case 0:
                    sm.playerInputFirePort = false;
                    break;
                case 1:
                    sm.playerInputFireStarboard = false;
                    break;
                case 2:
                    sm.playerInputFireForward = false;
                    break;
                case 3:
                    sm.playerInputFireAft = false;
                    break;
            }
            switch (activeTurnableIndex)
            {
                case 0:
                    sm.playerInputFirePort = true;
                    break;
                case 1:
                    sm.playerInputFireStarboard = true;
                    break;
                case 2:
                    sm.playerInputFireForward = true;
                    break;
                case 3:
                    sm.playerInputFireAft = true;
                    break;

            }
        }
        // Blocks further scroll changes for 0.2 seconds.
        scrollDelay = 0.2f;

        groupChangeAudio.Play();
    }

    /// <summary>
    /// Does nothing when there are no turnables. While the orders menu is closed, the wheel cycles
    /// over four groups and left click drives the active group's fire flag; right click holds a
    /// channel on the active turnable whether the menu is open or not.
    /// </summary>
    private void GetGunnerInput()
    {
        if(availableTurnables.Length>0)
        {
            scrollDelay -= Time.deltaTime;
            if (!UI_HUDManager.HUDCanvas.OrdersMenuOpen())
            {
                float wheelDelta = UniversalInput.currentInput.GetAxis( UniversalControl.mouseWheel);
                if (scrollDelay <= 0)
                {
                    if (wheelDelta < 0)
                    {
                        lastActiveTurnableIndex = activeTurnableIndex;
                        activeTurnableIndex++;
                        // Scrolling down steps forward and wraps: from 3, the index becomes 4 and
                        // then 0.
                        activeTurnableIndex %= 4;
                        ChangeActiveTurnable();
                    }
                    else if (wheelDelta > 0)
                    {
                        
                        lastActiveTurnableIndex = activeTurnableIndex;
                        activeTurnableIndex--;
                        // 4 is added before the modulo because C#'s % keeps the sign of the
                        // dividend: from 0, the index goes to -1, then 3, and 3 % 4 stays 3.
                        activeTurnableIndex += 4;
                        activeTurnableIndex %= 4;
                        
                        ChangeActiveTurnable();

                    }
                }
                bool keyPressed = UniversalInput.currentInput.GetButtonDown(UniversalControl.leftClick);
                if (keyPressed)
                {
                    fireButtonDown = true;
                }
                // If sm.GetWeaponGroup reports the active group true, releasing left click after a
                // recorded press clears its flag; otherwise a fresh press sets it. A button
                // already held from before mounting therefore stops nothing.
                if (sm.GetWeaponGroup(activeTurnableIndex))
                {
                    bool leftClick = UniversalInput.currentInput.GetButton(UniversalControl.leftClick);
                    if (!leftClick && fireButtonDown)
                    {
                        fireButtonDown = false;
                        switch (activeTurnableIndex)
                        {
                            case 0:
                                sm.playerInputFirePort = false;
                                break;
                            case 1:
                                sm.playerInputFireStarboard = false;
                                break;
                            case 2:
                                sm.playerInputFireForward = false;
                                break;
                            case 3:
                                sm.playerInputFireAft = false;
                                break;
                        }
                    }
                }
                else
                {
                    if (keyPressed)
                    {
                        switch (activeTurnableIndex)
                        {
                            case 0:
                                sm.playerInputFirePort= true;
                                break;
                            case 1:
                                sm.playerInputFireStarboard = true;
                                break;
                            case 2:
                                sm.playerInputFireForward = true;
                                break;
                            case 3:
                                sm.playerInputFireAft = true;
                                break;
                        }
                    }
                }
                
            }
            // A channel lasts only while right click is held: releasing ends it, and holding
            // starts one through TryActivate.
            if (activeTurnable.channelling)
            {
                if (!UniversalInput.currentInput.GetButton(UniversalControl.rightClick))
                {
                    user.brain.EndChannel();
                }
            }
            else
            {
                if (UniversalInput.currentInput.GetButton(UniversalControl.rightClick))
                {
                    activeTurnable.TryActivate(user);
                }
            }
        }
    }

    /// <summary>
    /// Recomputes fireButtonDown from the active group's fire flag after orders are issued, because
    /// clicks are not tracked while the orders menu is open.
    /// </summary>
    private void ResumeGunnerChanneling()
    {
        if(availableTurnables.Length<1)
        {
            return;
        }
        switch (activeTurnableIndex)
        {
            case 0:
                fireButtonDown = sm.playerInputFirePort;
                break;
            case 1:
                fireButtonDown = sm.playerInputFireStarboard;
                break;
            case 2:
                fireButtonDown = sm.playerInputFireForward;
                break;
            case 3:
                fireButtonDown = sm.playerInputFireAft;
                break;
        }
    }

    #endregion

    #region Unity Updates

    private void Update()
    {
        if(serverMode)
        {
            return;
        }
        // Yaws the wind indicator by the signed angle between the ship's forward and the wind,
        // flattened in the ship's local space. For example, wind along the ship's local +X gives
        // 90 degrees.
        windDirectionIndicator.localRotation = Quaternion.Euler(57.188f, 0, Vector3.SignedAngle(Vector3.forward, Vector3.Scale(sm.transform.InverseTransformDirection(sm.wind), new Vector3(1, 0, 1)).normalized, Vector3.up));
        if (isActive && user && user.isLocalPlayer)
        {
            // Every 3 seconds, the current speed times 3 is credited; at 10 units per second that
            // adds 30.
            distanceTimer += Time.deltaTime;
            if(distanceTimer>3)
            {
                distanceTimer -= 3;
                if(QuestManager.qm)
                {
                    QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.distancePiloted, (int)(sm.rb.velocity.magnitude * 3));
                }
            }
            // Pilot input is read only in the plain or hidden HUD states, so other HUD screens
            // freeze steering, firing and dismounting.
            if ((UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.hud)|| (UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.none))
            {
                if(UniversalInput.currentInput.GetButtonDown(UniversalControl.spectate))
                {
                    // The camera distance grows with the ship's berth: a berth of 10 gives 10 *
                    // 0.6 + 5 = 11.
                    user.camCon.ToggleBackupedUpCamera(sm.sProps.berth * 0.6f + 5, true);
                }
                GetGunnerInput();
                // Number keys toggle each group's fire flag directly, independent of the wheel
                // selection.
                if (UniversalInput.currentInput.GetButtonDown(UniversalControl.group1))
                {
                    sm.playerInputFirePort = !sm.playerInputFirePort;
                }
                if (UniversalInput.currentInput.GetButtonDown(UniversalControl.group2))
                {
                    sm.playerInputFireStarboard = !sm.playerInputFireStarboard;
                }
                if (UniversalInput.currentInput.GetButtonDown(UniversalControl.group3))
                {
                    sm.playerInputFireForward = !sm.playerInputFireForward;
                }
                if (UniversalInput.currentInput.GetButtonDown(UniversalControl.group4))
                {
                    sm.playerInputFireAft = !sm.playerInputFireAft;
                }
                if(UniversalInput.currentInput.GetButtonDown(UniversalControl.crewOrders))
                {
                    ordersWentDown = true;
                    UI_HUDManager.HUDCanvas.ShowOrdersMenu(sm);
                }
                // Orders are issued when the key is released, not when it is pressed, and the
                // firing state is then resynced.
                if(ordersWentDown && !UniversalInput.currentInput.GetButton(UniversalControl.crewOrders))
                {
                    UI_HUDManager.HUDCanvas.IssueOrders();
                    ordersWentDown = false;
                    ResumeGunnerChanneling();
                }
                SetSteeringValues();

                // The activate and dismount keys both leave the station, but not on the first
                // handled frame after Mount.
                bool pressedDismount = (UniversalInput.currentInput.GetButtonDown(UniversalControl.activate) || UniversalInput.currentInput.GetButtonDown(UniversalControl.dismount));
                if (pressedDismount && !activationFrame)
                {
                    user.cmds.CmdWheelDismount(sm.gameObject, sp.partNum, user.gameObject);
                    Dismount();
                }
                else if(activationFrame)
                {
                    activationFrame = false;
                }
            }
        }
        // Runs on every instance where sm is a client, not only the pilot's, so remote viewers see
        // the wheel and group animations.
        if(playingAnimation)
        {
            a.SetBool(g1, sm.firePort);
            a.SetBool(g2, sm.fireStarboard);
            a.SetBool(g3, sm.fireForward);
            a.SetBool(g4, sm.fireAft);
            switch (steeringMode)
            {
                case SteeringMode.toggle:
                    // The divisor maps sm.turnTime onto the wheel parameter; for example, 22.5
                    // gives 0.5.
                    wheelAnim.SetFloat(wheelHash, sm.turnTime / 45);
                    break;
                case SteeringMode.incremental:
                    // Without authority, the local values are not fed by input, so they are eased
                    // toward sm's values at adjustmentSpeed per second to smooth the wheel.
                    if(!sm.hasAuthority)
                    {
                        float adjustment = adjustmentSpeed * Time.deltaTime;
                        vTurn = Mathf.MoveTowards(vTurn, sm.vTurn, adjustment);
                        fThrust = Mathf.MoveTowards(fThrust, sm.fThrust, adjustment);
                        uLift = Mathf.MoveTowards(uLift, sm.uLift, adjustment);
                    }
                    wheelAnim.SetFloat(wheelHash, vTurn * 0.5f);
                    wheelAnim.SetFloat(fThrustHash, fThrust);
                    wheelAnim.SetFloat(uThrustHash, uLift);
                    break;
            }
            // Above quality 2, the animator is switched off after this frame's values are set, and
            // the else branch below turns it back on below quality 3.
            if(sm.qualityLevel>2)
            {
                a.enabled = false;
                playingAnimation = false;
            }

            if(rideable)
            {
                // Resets to the rest position, then adds sway: velocity times swayMagnitude,
                // clamped to maxSway and expressed in anchor space. Its length is reshaped by
                // swaySoftener over 0..1 of maxSway while its direction is kept. A length of 0.05
                // with maxSway 0.1 evaluates the curve at 0.5 and scales the result by 0.1.
                rideable.bodyAnchor.localPosition = defaultPlayerPosition;
                Vector3 brdAcel = rideable.bodyAnchor.InverseTransformDirection(Vector3.ClampMagnitude(acceleration * swayMagnitude, maxSway));
                float brdAcelMagnitude = brdAcel.magnitude;
                // Avoids dividing by zero when the station is not moving.
                if (brdAcelMagnitude > 0)
                {
                    brdAcel /= brdAcelMagnitude;
                }
                brdAcelMagnitude = swaySoftener.Evaluate(brdAcelMagnitude / maxSway) * maxSway;
                brdAcel *= brdAcelMagnitude;
                rideable.bodyAnchor.localPosition += Vector3.Scale(brdAcel, swayScale);
            }
        }
        else if(sm.qualityLevel<3)
        {
            a.enabled = true;
            playingAnimation = true;
        }
    }
    private void FixedUpdate()
    {
        // Sampled in the physics step; Update uses the latest sample for sway.
        acceleration = sm.rb.GetPointVelocity(transform.position);
    }

    private void LateUpdate()
    {
        // Server-side cleanup: if the station is still flagged active but its user is gone, every
        // client is told to dismount this wheel.
        if (sm.isServer && isActive && user == null)
        {
            isActive = false;
            commands.cmds.RpcDismountWheel(sm.gameObject, sp.partNum, null);
        }
    }
    #endregion
    #region SteeringModes
    /// <summary>
    /// Eases each of thrust, turn and lift toward zero at adjustmentSpeed per second while the
    /// brake is held, writing each value to player input. Returns whether braking happened.
    /// </summary>
    private bool Brake()
    {
        if(UniversalInput.currentInput.GetButton(UniversalControl.pilotBrake))
        {
            fThrust = Mathf.MoveTowards(fThrust, 0, adjustmentSpeed * Time.deltaTime);
            sm.playerInputFThrust = fThrust;

            vTurn = Mathf.MoveTowards(vTurn, 0, adjustmentSpeed * Time.deltaTime);
            sm.playerInputVTurn = vTurn;

            uLift = Mathf.MoveTowards(uLift, 0, adjustmentSpeed * Time.deltaTime);
            sm.playerInputULift = uLift;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Forward beats reverse, right beats left, and ascend beats descend when both keys of a pair
    /// are held. Held keys write full input without touching the local fields, and released keys
    /// zero them.
    /// </summary>
    private void ToggleSteering()
    {
        if (UniversalInput.currentInput.GetButton(UniversalControl.pilotForward))
        {
            sm.playerInputFThrust = 1;
        }
        else if (UniversalInput.currentInput.GetButton(UniversalControl.pilotReverse))
        {
            sm.playerInputFThrust = -1;
        }
        else
        {
            fThrust = 0;
            sm.playerInputFThrust = fThrust;
        }
        if (UniversalInput.currentInput.GetButton(UniversalControl.pilotTurnRight))
        {
            sm.playerInputVTurn = 1;
        }
        else if (UniversalInput.currentInput.GetButton(UniversalControl.pilotTurnLeft))
        {
            sm.playerInputVTurn = -1;
        }
        else
        {
            vTurn = 0;
            sm.playerInputVTurn = vTurn;
        }


        if (UniversalInput.currentInput.GetButton(UniversalControl.pilotAscend))
        {
            sm.playerInputULift = 1;
        }
        else if (UniversalInput.currentInput.GetButton(UniversalControl.pilotDescend))
        {
            sm.playerInputULift = -1;
        }
        else
        {
            sm.playerInputULift = 0;
        }
    }

    /// <summary>
    /// Latches set when a value crosses zero. Each one blocks further change on its axis until a
    /// direction key for that axis is newly pressed, so a key held through zero stops there.
    /// </summary>
    bool stopThrust;
    bool stopTurn;
    bool stopLift;
    private void ContinuousSteering()
    {
        bool thrustForwardDown = UniversalInput.currentInput.GetButtonDown(UniversalControl.pilotForward);
        bool thrustReverseDown = UniversalInput.currentInput.GetButtonDown(UniversalControl.pilotReverse);
        bool turnRightDown = UniversalInput.currentInput.GetButtonDown(UniversalControl.pilotTurnRight);
        bool turnLeftDown = UniversalInput.currentInput.GetButtonDown(UniversalControl.pilotTurnLeft);
        bool liftAscendDown = UniversalInput.currentInput.GetButtonDown(UniversalControl.pilotAscend);
        bool liftDescendDown = UniversalInput.currentInput.GetButtonDown(UniversalControl.pilotDescend);
        if (thrustForwardDown || thrustReverseDown)
        {
            stopThrust = false;
        }
        if (turnRightDown || turnLeftDown)
        {
            stopTurn = false;
        }
        if (liftAscendDown || liftDescendDown)
        {
            stopLift = false;
        }
        float prevThrust = fThrust;
        if (!stopThrust)
        {
            // Holding both keys cancels to 0; one key adds ±adjustmentSpeed per second. At 0.25
            // per second, going from 0 to full thrust takes 4 seconds.
            fThrust += Mathf.Clamp((UniversalInput.currentInput.GetButton(UniversalControl.pilotForward) ? 1 : 0) + (UniversalInput.currentInput.GetButton(UniversalControl.pilotReverse) ? -1 : 0), -1, 1) * adjustmentSpeed * Time.deltaTime;
        }
        fThrust = Mathf.Clamp(fThrust, -1, 1);
        // A sign change snaps the value to zero and latches the stop. Mathf.Sign(0) is 1 and a
        // zero start is excluded, so rising from 0 never latches, but a step from 0.01 to -0.01
        // does.
        if(Mathf.Sign(prevThrust)!= Mathf.Sign(fThrust) && prevThrust !=0)
        {
            fThrust = 0;
            stopThrust = true;
        }
        sm.playerInputFThrust = fThrust;
        float prevTurn = vTurn;
        if (!stopTurn)
        {
            vTurn += Mathf.Clamp((UniversalInput.currentInput.GetButton(UniversalControl.pilotTurnRight) ? 1 : 0) + (UniversalInput.currentInput.GetButton(UniversalControl.pilotTurnLeft) ? -1 : 0), -1, 1) * adjustmentSpeed * Time.deltaTime;
        }
        vTurn = Mathf.Clamp(vTurn, -1, 1);
        if (Mathf.Sign(prevTurn) != Mathf.Sign(vTurn) && prevTurn != 0)
        {
            vTurn = 0;
            stopTurn = true;
        }
        sm.playerInputVTurn = vTurn;
        float prevLift = uLift;
        if (!stopLift)
        {
            uLift += Mathf.Clamp((UniversalInput.currentInput.GetButton(UniversalControl.pilotAscend) ? 1 : 0) + (UniversalInput.currentInput.GetButton(UniversalControl.pilotDescend) ? -1 : 0), -1, 1) * adjustmentSpeed * Time.deltaTime;
        }
        uLift = Mathf.Clamp(uLift, -1, 1);
        if (Mathf.Sign(prevLift) != Mathf.Sign(uLift) && prevLift != 0)
        {
            uLift = 0;
            stopLift = true;
        }
        sm.playerInputULift = uLift;
    }
    #endregion


}
