/*
 * Runs a ship-mounted turret with one required cannon (g1) and one optional cannon (g2). A player
 * or an AI gunner mans it. The local gunner's mouse turns the swivel (yaw) and the ring (tilt)
 * within clamped angles and sends spool commands, while other machines steer toward the networked
 * desiredRot in NetworkRotate. The ship part's initialize, disable/rebuild and sync events
 * register the turret with the ship manager's lists and pressure draw, and serialize who is
 * seated. isActive is the shared gate for pressure draw, rotation, input and firing, and its
 * setter also refreshes the pilot dummy. mount sets userCam, lookDirection and entryPos, which the
 * rotation code then relies on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;

public class turret : MonoBehaviour
{
    public playercontrol user;
    private GameObject userCam;

    private bool _isActive;
    /// <summary>
    /// Every assignment also runs ToggleDummy, which reads sm.buffEffect.
    /// </summary>
    private bool isActive
    {
        get => _isActive;
        set
        {
            _isActive = value;
            ToggleDummy(value);
        }
    }
    public bool isAI;
    public int effectiveRange = 200;
    public bool allowAI = true;
    public Transform headPostion;
    private bool newState;
    /// <summary>
    /// Stored in the ship root's local space, so dismount can return the player to the same spot on
    /// the ship even after the ship has moved.
    /// </summary>
    private Vector3 entryPos;
    private Quaternion entryRot;
    /// <summary>
    /// Set on the mount frame so that Update skips the dismount check for that frame.
    /// </summary>
    private bool activationFrame;
    [SerializeField]
    public float projectileSpeed = 1000;

    /// <summary>
    /// Local mouse-button state, used so spool commands go out only on press or release; g1On/g2On
    /// are the networked states applied by whoever has authority.
    /// </summary>
    private bool symbolicG1On;
    private bool symbolicG2On;
    public bool g1On;
    public bool g2On;
    public GameObject swivel;
    public GameObject ring;

    public fixedCannon g1;
    public fixedCannon g2;
    public turretAI activeAIModule;

    [SerializeField]
    private bool showPlayerModel = true;
    public GameObject pilotDummy;

    /// <summary>
    /// oldRot and rotTimer throttle CmdRotateTurret in RotateTurret.
    /// </summary>
    Quaternion oldRot;
    float rotTimer;
    public float turnSpeed;

    public bool stabilized;
    /// <summary>
    /// -1 means no AI index, and in that case none is written to sync messages.
    /// </summary>
    public int freeAI = -1;
    public float AIRange;
    public float AIDrop;
    public int AIFireMode;
    public shipManager sm;
    [SerializeField]
    public bool reloadable;
    [SerializeField]
    private int flip = 1;
    private System.Random r;

    public Quaternion desiredRot;
    [SerializeField]
    public shipPart sp;
    [SerializeField]
    private int pressureDraw;

    //rotation and camera clamping
    [SerializeField]
    private bool controlPlayerPosition = true;
    private Vector3 userRot, userCamRot;
    public float angleOff; //angle of player when at 0,0 of turret
    public bool canZoom;

    Transform stabilizerT;
    Vector3 lookDirection;
    [SerializeField]
    PlayerDummy playerDummy;

    public float hAngleMax;
    public float vAngleMaxUpper;
    public float vAngleMaxLower; //above 90 to limit backwards rotation angle

    [SerializeField]
    public Rideable rideable;

    [SerializeField]
    public bool animated;
    [SerializeField]
    public Transform leverForwardRotation;
    [SerializeField]
    public Transform leverBackwardRotation;
    [SerializeField]
    public Transform leftLever;
    [SerializeField]
    public Transform rightLever;
    [SerializeField]
    public float animationIntensity = 10;
    /// <summary>
    /// Last seen ship quality level: above 1 hides the dummy, above 2 skips local aiming.
    /// </summary>
    private int qLevel;
    private bool usingDummy;

    public bool GetActive()
    {
        return isActive;
    }

    /// <summary>
    /// Active means a human user or an AI gunner is present. When inactive, both the fire flags and
    /// the cannon fire overrides are cleared so no gun keeps firing.
    /// </summary>
    public void DetermineIfActive()
    {
        isActive = user || isAI;
        if (!isActive)
        {
            g1On = false;
            g2On = false;
            g1.fireOverride = false;
            if (g2 != null)
            {
                g2.fireOverride = false;
            }
        }
    }

    public void AddAI(turretAI module)
    {
        activeAIModule = module;
    }
    public void RemoveAI()
    {
        if (activeAIModule)
        {
            Destroy(activeAIModule.gameObject);
        }
    }

    /// <summary>
    /// Hooks the ship part's lifecycle events. Only machines with a local player clone a pilot
    /// dummy, and the clone replaces the prefab reference held in playerDummy.
    /// </summary>
    public void Awake()
    {
        if (!sp)
        {
            sp = GetComponent<shipPart>();
        }

        sp.initialize += initProps;
        sp.SubscribeDisableRebuild(disableSpecial, ReinstatePart);
        sp.syncState += SyncState;

        if (showPlayerModel && playercontrol.localPC)
        {
            playerDummy = Instantiate(playerDummy.gameObject, pilotDummy.transform).GetComponent<PlayerDummy>();
            playerDummy.gameObject.SetActive(false);
            usingDummy = true;
            if (rideable)
            {
                // solvers[0] takes the left-hand target and solvers[1] the right, so the dummy
                // needs at least two IKSolver components in that order.
                IKSolver[] solvers = playerDummy.GetComponents<IKSolver>();
                solvers[0].target = rideable.leftHandTarget;
                solvers[1].target = rideable.rightHandTarget;
            }
        } else
        {
            playerDummy = null;
        }
    }

    public void Start()
    {
        // Helper child used to turn a world look direction into turret-local Euler angles.
        stabilizerT = new GameObject().transform;
        stabilizerT.parent = transform;
        stabilizerT.localRotation = Quaternion.identity;
        // A random start offset staggers the forced resend every 10 s in RotateTurret across
        // turrets.
        rotTimer += UnityEngine.Random.Range(0, 10f);
    }

    public void initProps()
    {
        sm = sp.sm;
        sm.sProps.turrets.Add(this);
        if (!sp.standalone)
        {
            sm.sProps.AddWeaponOnShip(sp);
        }
        sm.SubscribeDraw(GetPressureDraw);
        desiredRot = Quaternion.Euler(0, 180, 0);
        sm.shipDestroyedCallback += ShipDestroyed;
    }

    void ShipDestroyed(shipManager sm)
    {
        if (user && user.isLocalPlayer)
        {
            dismount();
        }
    }
    /// <summary>
    /// Adds pressureDraw only while active: with pressureDraw 5 a manned turret adds 5 and an empty
    /// one adds 0.
    /// </summary>
    void GetPressureDraw(ref int draw)
    {
        draw += pressureDraw * (isActive ? 1 : 0);
    }

    /// <summary>
    /// Writes the AI index if one is assigned, then the gunner entry: the user's netId for a
    /// player, or 0 for an AI gunner.
    /// </summary>
    private void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        if (freeAI > -1)
        {
            syncMessage.AddEntry(sp.partNum, shipPart.BUILDABLE_SYNC_TYPE.AI_INDEX, (uint)freeAI);
        }
        if (user)
        {
            syncMessage.AddEntry(sp.partNum, shipPart.BUILDABLE_SYNC_TYPE.GUNNER, user.GetComponent<NetworkIdentity>().netId.Value);
        }
        if (isAI)
        {
            syncMessage.AddEntry(sp.partNum, shipPart.BUILDABLE_SYNC_TYPE.GUNNER, 0);
        }
    }

    public void QueueAIReload()
    {
        if (reloadable && isAI)
        {
            activeAIModule.QueueReload();
        }
    }

    public float GetSpinL()
    {
        return g1.Spin();
    }
    public float GetBloomL()
    {
        return g1.Bloom();
    }
    /// <summary>
    /// The right-side getters fall back to g1 on single-cannon turrets, so callers can always query
    /// both sides.
    /// </summary>
    public float GetSpinR()
    {
        if (g2 != null)
        {
            return g2.Spin();
        }
        return g1.Spin();
    }
    public float GetBloomR()
    {
        if(g2 != null)
        {
            return g2.Bloom();
        }
        return g1.Bloom();
    }

    /// <summary>
    /// Reverses the registration done in initProps/ReinstatePart. A local gunner is dismounted; a
    /// remote gunner who is still alive only has the seated animation cleared.
    /// </summary>
    public void disableSpecial()
    {
        sm.UnsubscribeDraw(GetPressureDraw);
        sm.sProps.turrets.Remove(this);
        if (isActive && user)
        {
            if (user.isLocalPlayer)
            {
                dismount();
            }
            else if (!user.hpModule.dead) //this means the turret itelf is dying
            {
                user.tpam.OverrideAnimation(0);
            }
        }
        if (!sp.standalone)
        {
            sm.sProps.RemoveWeaponOnShip(sp);
        }
    }
    /// <summary>
    /// Re-registers the turret on rebuild; unlike initProps it does not touch shipDestroyedCallback
    /// or desiredRot.
    /// </summary>
    void ReinstatePart()
    {
        sm.SubscribeDraw(GetPressureDraw);
        sm.sProps.turrets.Add(this);
        if (!sp.standalone)
        {
            sm.sProps.AddWeaponOnShip(sp);
        }
    }

    private void OnDisable()
    {
        if (isActive && user && !user.isLocalPlayer && !user.hpModule.dead) //if not dismounted turreting or dead
        {
            user.tpam.OverrideAnimation(0);
        }
    }

    /// <summary>
    /// Undoes mount for position-controlling turrets: restores movement, look, position sync, arms,
    /// crosshair, layer and tooltips, and puts the player back at entryPos converted to world
    /// space. Clearing user and then calling DetermineIfActive leaves the turret active only if an
    /// AI gunner remains.
    /// </summary>
    public void dismount()
    {
        if (user && controlPlayerPosition) //when dismounting our own controller we need to rest our transformations
        {
            if (rideable)
            {
                rideable.DismountUser();
            }
            user.movementOverride = false;
            user.cmds.positionSync.sendPosition = true;
            user.lookOverride = false;
            user.fpam.a.SetBool("hideArms", false);

            CrosshairManager.crosshair.ToggleDot(true);
            CrosshairManager.crosshair.SetBloomMode("additive", null);

            user.transform.parent = null;
            userCam.transform.localPosition = new Vector3(0, user.camHeight, 0);
            user.SnapToPosition(transform.root.TransformPoint(entryPos), sm?.transform);
            user.activePlatform = this.transform;
            user.gameObject.layer = 17;
            user.transform.rotation = entryRot;
            user.GetPlatformRelativePosition();
            userCam.GetComponent<cameraControl>().UnZoom();
            userCam.GetComponent<playerBrain>().activePart = null;
            if (user.turretBody)
            {
                user.turretBody.gameObject.SetActive(false);
                user.turretBody.transform.parent = null;
                user.firstPersonBody.gameObject.SetActive(true);
            }

            if (CrosshairManager.crosshair.showToolTips)
            {
                DMManager.mainMenu.defaultControlsGunner.SetActive(false);
                DMManager.mainMenu.defaultControlsMan.SetActive(true);
            }
        }
        this.userCam = null;
        this.user = null;
        DetermineIfActive();
    }
    /// <summary>
    /// Only controlPlayerPosition turrets take over the player's transform, camera and HUD.
    /// isActive is set directly here, so DetermineIfActive's fire reset does not run.
    /// </summary>
    public void mount(GameObject activator)
    {
        user = activator.GetComponent<playercontrol>();
        userCam = user.cam;
        isActive = true;

        if (controlPlayerPosition)
        {
            user.movementOverride = true;
            user.cmds.positionSync.sendPosition = false;
            user.lookOverride = true;
            user.fpam.a.SetBool("hideArms", true);

            CrosshairManager.crosshair.ToggleDot(false);
            CrosshairManager.crosshair.SetBloomMode("turret", this);

            entryPos = transform.root.InverseTransformPoint(user.transform.position);
            user.inventory.setActiveTool(-1);
            user.transform.parent = gameObject.transform;
            // Converts the ring's backward direction into turret-local angles so the view starts
            // where the gun points. For example, local yaw 200 gives userRot.y 20, yaw 90 gives
            // -90 (C# % keeps the sign), pitch 350 becomes 10 and pitch 15 becomes -15.
            lookDirection = -ring.transform.forward;
            stabilizerT.forward = lookDirection;
            lookDirection = stabilizerT.localEulerAngles;
            lookDirection.y = (lookDirection.y - 180) % 360; //180 comes from pilot default orientation
            userRot.y = lookDirection.y;

            if (lookDirection.x > 180)
            {
                lookDirection.x = 360 - lookDirection.x;
            }
            else
            {
                lookDirection.x *= -1;
            }
            userCamRot.x = lookDirection.x;

            // userCamRot holds pitch with the opposite sign, hence the negation.
            userCam.transform.localEulerAngles = -userCamRot;
            entryRot = user.transform.rotation;
            user.transform.localRotation = Quaternion.Euler(userRot + Vector3.up * angleOff);
            // From here lookDirection is a world direction again; the Euler form above was only
            // used for setup.
            lookDirection = -ring.transform.forward;
            user.gameObject.layer = 19;

            user.brain.activePart = this.gameObject;
            PositionUser();
            user.GetPlatformRelativePosition();

            if (user.turretBody)
            {
                user.turretBody.gameObject.SetActive(true);
                user.turretBody.OverrideAnimation(1);
                user.turretBody.transform.parent = pilotDummy.transform;
                user.turretBody.transform.localPosition = Vector3.zero;
                user.turretBody.transform.localRotation = Quaternion.identity;
                user.firstPersonBody.gameObject.SetActive(false);
            }

            if (CrosshairManager.crosshair.showToolTips)
            {
                DMManager.mainMenu.defaultControlsGunner.SetActive(true);
                DMManager.mainMenu.defaultControlsMan.SetActive(false);
            }
            if (rideable)
            {
                rideable.MountLocalPlayer();
            }
        }
        activationFrame = true;
    }
    /// <summary>
    /// A null player turns the seat over to an AI gunner. A local player is only recorded here,
    /// because mount handles the rest for them.
    /// </summary>
    public void MountRemoteUser(GameObject player)
    {
        if (player)
        {
            playercontrol pc = player.GetComponent<playercontrol>();
            user = pc;
            if (!pc.isLocalPlayer)
            {
                pc.tpam.OverrideAnimation(1);
                if (rideable)
                {
                    rideable.MountRemotePlayer(pc);
                }
            }
        }
        else
        {
            isAI = true; //u were pulled off the seat by an explosion
        }
        DetermineIfActive();
    }
    /// <summary>
    /// Clears the seat first so isActive updates. For position-controlling turrets it then resets
    /// the player's animation and sets their synced position to the pilot dummy.
    /// </summary>
    public void DismountRemoteUser(GameObject player)
    {
        user = null;
        DetermineIfActive();
        if (player && controlPlayerPosition) //always used as last resort
        {
            playercontrol pc = player.GetComponent<playercontrol>();
            pc.tpam.OverrideAnimation(0);
            if (rideable)
            {
                rideable.DismountUser();
            }
            pc.cmds.positionSync.SetLastPosition(sm.gameObject, pilotDummy.transform.position);
        }
    }
    /// <summary>
    /// Refreshes the dummy only when the ship's quality level changes while the turret is active.
    /// </summary>
    void ManageDummy()
    {
        if(!usingDummy || !isActive)
        {
            return;
        }
        if(qLevel != sm.qualityLevel)
        {
            qLevel = sm.qualityLevel;
            EnablePlayerDummy();
        }
    }
    /// <summary>
    /// The dummy is shown only for an active turret with no user (AI-manned) at quality 1 or below;
    /// a seated player or a higher quality level hides it.
    /// </summary>
    void EnablePlayerDummy()
    {
        if (qLevel > 1 || user)
        {
            if (playerDummy.gameObject.activeSelf)
            {
                playerDummy.gameObject.SetActive(false);
            }
        }
        else if (isActive)
        {
            if (!playerDummy.gameObject.activeSelf)
            {
                playerDummy.gameObject.SetActive(true);
            }
        }
        else
        {
            if (playerDummy.gameObject.activeSelf)
            {
                playerDummy.gameObject.SetActive(false);
            }
        }
    }

    public bool LocalPlayerHasAuthority()
    {
        return user && user.isLocalPlayer;
    }
    void Update()
    {
        bool authorityCheck = user && user.isLocalPlayer;
        if((!isAI && authorityCheck) || (isAI && sm.HasAuthority()) || (isAI && sm.isAI && sm.isServer)) //either we are controller or we are NPC turret and (we are in control of this boat XOR we are the server)
        {
            if (g1)
                g1.fireOverride = g1On;
            if (g2)
                g2.fireOverride = g2On;
        }

        // Runs every frame; NetworkRotate itself returns early for the local gunner and on
        // non-clients.
        if (controlPlayerPosition)
        {
            NetworkRotate();
        }

        // Local gunner input is read only while the cursor is locked.
        if (isActive && authorityCheck && Cursor.lockState == CursorLockMode.Locked)
        {
            if (controlPlayerPosition)
            {
                RotateTurret();
            }
            ManageGuns();

            // Activate, or dismount on position-controlling turrets, asks the server to dismount.
            // This is skipped on the mount frame and while another HUD state is open.
            if ((UniversalInput.currentInput.GetButtonDown(UniversalControl.activate) || (UniversalInput.currentInput.GetButtonDown(UniversalControl.dismount) && controlPlayerPosition)) && !activationFrame && UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.hud)
            {
                user.cmds.CmdTurretDismount(sm.gameObject, sp.partNum, user.gameObject);
            }
            else if (activationFrame)
            {
                activationFrame = false;
            }
        }
        if (user && isActive && controlPlayerPosition)
        {
            PositionUser();
        }
        ManageDummy();
        
    }

    /// <summary>
    /// With a camera (local user), the head goes to headPostion and the body half a unit below it
    /// along camera up, reversed by flip. Without one, the user is snapped to the pilot dummy and
    /// the name tag is repositioned.
    /// </summary>
    void PositionUser()
    {
        if (userCam != null)
        {
            user.transform.localEulerAngles = new Vector3(0, user.transform.localEulerAngles.y, headPostion.localEulerAngles.z);
            user.transform.position = headPostion.position - userCam.transform.up * .5f * flip;
            userCam.transform.position = headPostion.position;
        }
        else
        {
            user.transform.position = pilotDummy.transform.position;
            user.transform.rotation = pilotDummy.transform.rotation;
            user.hpModule.PositionNameTag();
        }
    }

    /// <summary>
    /// Mouse deltas update userCamRot (pitch) and userRot (yaw), each kept within 40° of the gun's
    /// current angle. The ring and swivel then rotate toward the clamped targets, and the combined
    /// view rotation is sent to the server with throttling.
    /// </summary>
    void RotateTurret()
    {
        if(qLevel > 2)
        {
            return;
        }
        // A zero lookDirection repeats mount's setup, deriving the starting angles from the gun's
        // current direction.
        if (lookDirection == Vector3.zero)
        {
            lookDirection = -ring.transform.forward;
            stabilizerT.forward = lookDirection;
            lookDirection = stabilizerT.localEulerAngles;
            lookDirection.y = (lookDirection.y - 180) % 360; //180 comes from pilot default orientation
            userRot.y = lookDirection.y;

            if (lookDirection.x > 180)
            {
                lookDirection.x = 360 - lookDirection.x;
            }
            else
            {
                lookDirection.x *= -1;
            }
            userCamRot.x = lookDirection.x;

            userCam.transform.localEulerAngles = -userCamRot;
            user.transform.localRotation = Quaternion.Euler(userRot + Vector3.up * angleOff);
            lookDirection = -ring.transform.forward;
        }
        // Stabilized turrets rebuild their angles each frame from the stored world direction, so
        // the aim keeps its world heading while the ship turns.
        if (stabilized)
        {
            stabilizerT.forward = lookDirection;
            lookDirection = stabilizerT.localEulerAngles;
            if (lookDirection.x > 180)
            {
                lookDirection.x = 360 - lookDirection.x;
            }
            else
            {
                lookDirection.x *= -1;
            }
            userCamRot.x = flip * lookDirection.x;
            lookDirection.y = (lookDirection.y - 180) % 360; //180 comes from pilot default orientation
            userRot.y = lookDirection.y;
        }
        float deltaRotX = 0;
        float deltaRotY = 0;
        if (Cursor.lockState == CursorLockMode.Locked)
        { //if not true, freelook
            deltaRotX = UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseY) * 0.0167f * user.camCon.sensitivity;
            deltaRotY = 0.0167f * UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX) * user.camCon.sensitivity * flip;
        }

        userCamRot.x += deltaRotX;
        // The bounds swap and negate when flip is negative: lower -10 and upper 30 give [-30, 10].
        if (flip > 0)
        {
            userCamRot.x = Mathf.Clamp(userCamRot.x, vAngleMaxLower, vAngleMaxUpper);
        }
        else
        {
            userCamRot.x = Mathf.Clamp(userCamRot.x, -vAngleMaxUpper, -vAngleMaxLower);
        }
        //camera clamp
        float currentRot = ring.transform.localEulerAngles.x;
        // The ring tilt is moved into the -180..180 range; with ring 350 and flip 1, currentRot is
        // -10 and the camera pitch stays in [-50, 30].
        if(currentRot > 180)
        {
            currentRot -= 360;
        }
        currentRot *= flip;
        float extra = Mathf.Clamp(userCamRot.x - currentRot, -40,40);
        userCamRot.x = currentRot + extra;

        userCam.transform.localEulerAngles = -userCamRot;

        userRot.y += deltaRotY;
        userRot.y %= 360;
        //turret rotation clamp
        float currentSwivel = swivel.transform.localEulerAngles.y;
        if (currentSwivel > 180)
        {
            currentSwivel -= 360;
        }
        // The yaw difference is wrapped the short way before clamping: userRot.y 170 against
        // swivel -170 gives 340, which wraps to -20, so userRot.y becomes -190.
        float trueDistToRotation = userRot.y - currentSwivel;
        if (Mathf.Abs(trueDistToRotation) > 180)
        {
            trueDistToRotation -= Mathf.Sign(trueDistToRotation) * 360;
        }
        trueDistToRotation = Mathf.Clamp(trueDistToRotation, -40, 40);
        userRot.y = currentSwivel + trueDistToRotation;

        user.transform.localRotation = Quaternion.Euler(userRot + Vector3.up * angleOff);




        // The ring target uses the pitch clamped to the vertical limits. vClamped is shifted to
        // 0..360 only for vDiff, which is compared with Unity's non-negative localEulerAngles.
        float vClamped = Mathf.Clamp(userCamRot.x * flip, vAngleMaxLower, vAngleMaxUpper);
        Quaternion newVRot = Quaternion.Euler(vClamped, 0, 0); //ARG EULER ANGLES not in -180 to 180 spectrum >:[
        if (vClamped < 0)
            vClamped += 360;
        float vDiff = ring.transform.localEulerAngles.x - vClamped;

        // Degrees per frame; sp.isDisabled is a multiplier, and standalone parts skip ship
        // efficiency.
        float rotRate = turnSpeed * Time.deltaTime * 50 * sp.isDisabled;
        if (!sp.standalone)
        {
            rotRate *= sm.efficiency;
        }
        ring.transform.localRotation = Quaternion.RotateTowards(ring.transform.localRotation, newVRot, rotRate);


        // The yaw target is limited to ±hAngleMax around the turret's forward.
        float hClamped = Mathf.Clamp(userRot.y, -hAngleMax, hAngleMax);
        Quaternion newHRot = Quaternion.Euler(0, hClamped, 0);
        if (hClamped < 0)
            hClamped += 360;
        float hDiff = swivel.transform.localEulerAngles.y - hClamped;
        swivel.transform.localRotation = Quaternion.RotateTowards(swivel.transform.localRotation, newHRot, rotRate);
        //networking don't wnt no jitter
        if (flip > 0)
        {
            lookDirection = userCam.transform.forward;
        }
        else
        {
            // For flipped turrets the stored direction is mirrored across the turret's up axis.
            lookDirection = Vector3.Reflect(userCam.transform.forward, transform.up);
        }

        rotTimer += Time.deltaTime;
        Quaternion combinedRot = Quaternion.Euler(user.transform.localRotation.eulerAngles + userCam.transform.localRotation.eulerAngles);
        // The rotation is sent when it has moved more than 0.5° and at least 0.05 s have passed,
        // or unconditionally after 10 s.
        if ((Quaternion.Angle(combinedRot, oldRot) > 0.5f && rotTimer > 0.05f) || rotTimer > 10f)
        {
            playercontrol.localPC.cmds.CmdRotateTurret(sm.gameObject, sp.partNum, combinedRot);
            oldRot = combinedRot;
            rotTimer = 0;
        }

        //animation 
        AnimateTurret(hDiff, vDiff);
    }

    /// <summary>
    /// Lever poses follow how far the gun still has to turn. Each difference is wrapped to
    /// -180..180, scaled by animationIntensity and offset by 0.5, so zero sits halfway between the
    /// poses. Quaternion.Lerp clamps t, so with intensity 10 a difference of 0.02 gives 0.7 and
    /// anything beyond ±0.05 saturates.
    /// </summary>
    private void AnimateTurret(float deltaSwivel, float deltaTilt)
    {
        if (!animated)
        {
            return;
        }

        if (deltaSwivel > 180) deltaSwivel -= 360;
        if (Mathf.Abs(deltaSwivel) > 180) deltaSwivel -= Mathf.Sign(deltaSwivel) * 360;
        if (deltaTilt > 180) deltaTilt -= 360;
        if (Mathf.Abs(deltaTilt) > 180) deltaTilt -= Mathf.Sign(deltaTilt) * 360;

        deltaSwivel = deltaSwivel * animationIntensity + 0.5f;
        deltaTilt = deltaTilt * animationIntensity + 0.5f;

        //update lever rotations
        leftLever.localRotation = Quaternion.Lerp(leverForwardRotation.localRotation, leverBackwardRotation.localRotation, deltaSwivel);
        rightLever.localRotation = Quaternion.Lerp(leverForwardRotation.localRotation, leverBackwardRotation.localRotation, deltaTilt);
    }

    
    /// <summary>
    /// Spool commands are edge-triggered on mouse press and release, and ignored while the cursor
    /// is visible or chat is open. The local fire overrides follow the symbolic state at once.
    /// </summary>
    void ManageGuns()
    {
        if (!Cursor.visible && !ChatManager.chatManager.chatting)
        {
            // The reload is tried locally first; the command is sent only if a cannon accepted it.
            if (reloadable && UniversalInput.currentInput.GetButtonDown(UniversalControl.reload) && EarlyReload()) //gets consumed if successful
            {
                user.cmds.CmdEarlyReload(sm.gameObject, sp.partNum);
            }
            if (UniversalInput.currentInput.GetButton(UniversalControl.leftClick))
            {
                if (!symbolicG1On)
                {
                    symbolicG1On = true;
                    user.cmds.CmdSpoolLeft(sm.gameObject, sp.partNum, true);
                }
            }
            else if (symbolicG1On)
            {
                symbolicG1On = false;
                user.cmds.CmdSpoolLeft(sm.gameObject, sp.partNum, false);
            }
            if (UniversalInput.currentInput.GetButton(UniversalControl.rightClick))
            {
                if (!symbolicG2On)
                {
                    symbolicG2On = true;
                    user.cmds.CmdSpoolRight(sm.gameObject, sp.partNum, true);
                }
            }
            else if (symbolicG2On)
            {
                symbolicG2On = false;
                user.cmds.CmdSpoolRight(sm.gameObject, sp.partNum, false);
            }

            // Where allowed, right click also toggles zoom in addition to spooling the right gun.
            if(UniversalInput.currentInput.GetButtonDown(UniversalControl.rightClick) && canZoom && !user.camCon.selfZoom)
            {
                user.camCon.ToggleZoom(6f);
            }
        }

        if (g1)
            g1.fireOverride = symbolicG1On;
        if (g2)
            g2.fireOverride = symbolicG2On;
    }

    /// <summary>
    /// Returns true if either cannon accepted the reload. |= does not short-circuit, so g2 is still
    /// asked even when g1 succeeded.
    /// </summary>
    public bool EarlyReload(bool forceReload = false)
    {//forceReload true when enemy shoots us
        bool ret = g1.EarlyReload(forceReload);
        if (g2 != null)
            ret |= g2.EarlyReload(forceReload);
        return ret;
    }

    void LateUpdate()
    {
        if (sm.isServer && !isAI && isActive && user == null) //remote disconnected without messaging the server, shipManager should listen for remote disconnect :)
        {
            // Under Unity's null check, a destroyed player object also makes user == null true.
            // The server then clears the seat and fire state and broadcasts a dismount with no
            // player.
            user = null;
            isActive = false;
            g1On = false;
            g2On = false;
            g1.fireOverride = false;
            if (g2 != null)
            {
                g2.fireOverride = false;
            }
            commands.cmds.RpcDismountTurret(sm.gameObject, sp.partNum, null);
        }
    }
    void ToggleDummy(bool newState)
    {
        // On a ghost-buffed ship, activating hides the dummy permanently; otherwise its visibility
        // and team look are refreshed.
        if (sm.buffEffect == shipManager.BuffEffecs.ghost && newState && playerDummy)
        {
            HideDummyForever();
            return;
        }
        if (usingDummy)
        {
            EnablePlayerDummy();
            UpdateDummyAppearance();
        }
    }
    /// <summary>
    /// Once usingDummy is false, every later dummy method does nothing.
    /// </summary>
    public void HideDummyForever()
    {
        if (usingDummy)
        {
            playerDummy.gameObject.SetActive(false);
            usingDummy = false;
        }
    }
    public void UpdateDummyAppearance()
    {//testing if user became ai since we don't want to overwrite in that case
        // Applies only to seats with no user, and only when a quest manager and a local player
        // exist: team 0 if the ship's team is allied with team 0, otherwise 1.
        if (usingDummy && !(user != null) && QuestManager.qm && playercontrol.localPC)
        {
            playerDummy.ChangeTeam(GMData.GMDataScript.AreTeamsAllied(sm.team, 0) ? 0 : 1);
        }
    }
    /// <summary>
    /// -1 means no ammo count: the turret is not reloadable, the second cannon is missing, or the
    /// index is not 0 or 1.
    /// </summary>
    public int GetAmmo(int i)
    {
        if (reloadable)
        {
            switch (i)
            {
                case 0:
                    return g1.GetAmmo();
                case 1:
                    if (g2 != null)
                    {
                        return g2.GetAmmo();
                    }
                    else
                    {
                        return -1;
                    }
            }
        }
        return -1;
    }


    /// <summary>
    /// Converts desiredRot into swivel-local angles, picks tilt and yaw targets within the limits,
    /// and turns toward them. It returns for the local gunner, who aims in RotateTurret.
    /// </summary>
    void NetworkRotate()
    {
        if (!sm.isClient || !isActive)
        {
            return; //looks weird on the clients ship
        }

        desiredRot = transform.rotation * desiredRot;
        desiredRot = Quaternion.Inverse(swivel.transform.parent.rotation) * desiredRot; //local rotation actually
        Vector3 turretRot = desiredRot.eulerAngles;
        float vRot;
        if (!user || !user.isLocalPlayer)
        {
            if (0 - turretRot.x < vAngleMaxLower && turretRot.x < 181)
            {
                vRot = vAngleMaxLower;
            }
            else if (360 - turretRot.x > vAngleMaxUpper && 0 - turretRot.x < -181)
            {
                vRot = vAngleMaxUpper;
            }
            else
            {
                vRot = 0 - turretRot.x;
            }
        }
        else
        {
            return;
        }
        // The sign is -1 for AI-only seats and -flip for human seats.
        float vTiltDest = (isAI && user == null ? -1 : -flip) * (0 - vRot);

        Quaternion tiltRot = Quaternion.Euler(new Vector3(vTiltDest, 0, 0));
        if (vTiltDest < 0)
            vTiltDest += 360;
        float vDiff = ring.transform.localEulerAngles.x - vTiltDest;
        // Dividing deltaTime by fixedDeltaTime makes turnSpeed (scaled by efficiency and part
        // state) the degrees turned per physics step.
        ring.transform.localRotation = Quaternion.RotateTowards(ring.transform.localRotation, tiltRot, sm.efficiency * turnSpeed * Time.deltaTime / Time.fixedDeltaTime * sp.isDisabled);



        // 180 is added to the yaw, and values outside 180±hAngleMax snap to a limit. With
        // hAngleMax 90: y 60 gives 270, y 200 gives 380 (that is, 20), and y 300 gives 450 (that
        // is, 90).
        float hRot = turretRot.y;
        if (hRot < 180 - hAngleMax)
        {
            hRot = 360 - hAngleMax;
        }
        else if (hRot > 180 + hAngleMax)
        {
            hRot = 360 + hAngleMax;
        }
        else
        {
            hRot = turretRot.y + 180;
        }
        Quaternion swivRot = Quaternion.Euler(new Vector3(0, hRot, 0));
        if (hRot < 0)
            hRot += 360;
        float hDiff = swivel.transform.localEulerAngles.y - hRot;
        swivel.transform.localRotation = Quaternion.RotateTowards(swivel.transform.localRotation, swivRot, sm.efficiency * turnSpeed * Time.deltaTime / Time.fixedDeltaTime * sp.isDisabled);

        //animation 
        AnimateTurret(hDiff, vDiff);
    }
}
