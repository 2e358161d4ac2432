/*
 * Keeps a networked player's position and rotation in step across the network. The instance with
 * authority samples its pose every syncInterval seconds in Update and sends it by command. The
 * pose is stored relative to a networked platform root when the player stands on one. The server
 * relays the pose to clients by RPC and also applies it itself. Receivers keep two states,
 * lastState and currentState, and each frame applyState blends between them by the time since the
 * last packet, driving position, walk animation, lean and head or torso rotation. States with no
 * platform are stored against defaultTransform, and CellShiftCallback moves those when the world
 * cell shifts.
 */
using UnityEngine;
using UnityEngine.Networking;

public class syncPlayerPos : NetworkBehaviour
{
    /// <summary>
    /// Frame time summed on the authority since the last send; set back to zero after each send.
    /// </summary>
    float timer;
    public float timeSinceLastUpdate;
    /// <summary>
    /// Upper clamp on blend; with syncInterval 0.07, blend reaches 1 at 0.084 s after a packet, and
    /// movement keeps extrapolating past currentState until blend reaches 30, about 2.5 s.
    /// </summary>
    public float maxExtrap = 30.0f;
    /// <summary>
    /// Identity object at the origin, used as the platform of states that have none, so
    /// TransformPoint on it returns the stored position unchanged.
    /// </summary>
    GameObject defaultTransform;
    [SerializeField]
    playercontrol connectedController;
    commands cmds;

    public bool matchStarted;

    Vector3 relativePosition;
    Vector3 lastPosition;
    Vector3 currentPosition;
    Vector3 movement;
    float lastSetLean;

    NetworkIdentity networkIdentity;
    public bool sendPosition;

    float syncInterval = 0.07f;
    /// <summary>
    /// One state object reused for every send.
    /// </summary>
    BattlePlayerSync.PlayerState localPlayerState = new BattlePlayerSync.PlayerState();
    /// <summary>
    /// Child of this transform with identity local rotation; lerpToRot writes the received world
    /// rotation into it so that pitch can be read in this player's local frame.
    /// </summary>
    Transform transformHelper;

    public BattlePlayerSync.PlayerState currentState;
    BattlePlayerSync.PlayerState lastState;

    [System.NonSerialized]
    public bool ignorePositionData;

    float blend;

    void Awake()
    {
        cmds = GetComponent<commands>();
        connectedController = GetComponent<playercontrol>();

        defaultTransform = new GameObject();
        defaultTransform.transform.position = Vector3.zero;
        defaultTransform.transform.rotation = Quaternion.identity;
        defaultTransform.transform.localScale = Vector3.one;

        // Both states start with a platform so interpolate has valid input before the first packet
        // arrives.
        currentState = new BattlePlayerSync.PlayerState() { relativePlatform = defaultTransform };
        lastState = new BattlePlayerSync.PlayerState() { relativePlatform = defaultTransform };

        transformHelper = new GameObject().transform;
        transformHelper.parent = transform;

        transformHelper.localRotation = Quaternion.identity;
    }

    void Start()
    {
        networkIdentity = GetComponent<NetworkIdentity>();

        if (CellManager.cellManager)
        {
            CellManager.cellManager.CellShiftEventHandler += CellShiftCallback;

            // With a cell manager present and no active client, Update stops running;
            // CmdSendPlayerPosV2 then places the transform directly instead of interpolating.
            if (!NetworkClient.active)
            {
                enabled = false;
            }
        }
    }

    void OnDestroy()
    {
        if (defaultTransform)
        {
            Destroy(defaultTransform);
        }

        if (CellManager.cellManager)
        {
            CellManager.cellManager.CellShiftEventHandler -= CellShiftCallback;
        }

        if (transformHelper && transformHelper.gameObject)
        {
            Destroy(transformHelper.gameObject);
        }
    }

    #region NETWORK

    [Command(channel = 4)]
    public void CmdSendPlayerPosV2(BattlePlayerSync.PlayerState pState)
    {
        // Returning here also skips the relay to clients.
        if (ignorePositionData)
        {
            // pretend we didnt receive anything
            return;
        }

        // Relays the state as received, before ApplyCellShift is applied on this side.
        RpcSendPlayerPosV2(pState);

        if (enabled)
        {
            BattlePlayerSync.PlayerState playerState = pState.CloneState();
            if (!playerState.relativePlatform)
            {
                playerState.relativePosition = cmds.ApplyCellShift(playerState.relativePosition);
            }

            setNewState(playerState);
        }
        else
        {
            // update the transform position
            if (pState.relativePlatform)
            {
                transform.position = pState.relativePlatform.transform.TransformPoint(pState.relativePosition);
            }
            else
            {
                transform.position = cmds.ApplyCellShift(pState.relativePosition);
            }
            return;
        }
    }

    [ClientRpc(channel = 4)]
    public void RpcSendPlayerPosV2(BattlePlayerSync.PlayerState pState)
    {
        // The local player moves itself, so its own states are ignored.
        if (isLocalPlayer)
            return; 

        // On a host the command has already applied the state, so only pure clients apply it here.
        if (!isServer)
        {
            if (!pState.relativePlatform)
            {
                pState.relativePosition = cmds.ApplyCellShift(pState.relativePosition);
            }

            setNewState(pState);
        }
    }

    public void CellShiftCallback(Vector3 shift)
    {
        // Only states stored against defaultTransform hold world positions, so only they are moved
        // by the shift; positions on a platform follow that platform.
        if (currentState.relativePlatform == defaultTransform)
        {
            currentState.relativePosition += shift;
        }

        if (lastState.relativePlatform == defaultTransform)
        {
            lastState.relativePosition += shift;
        }
    }

    #endregion
    void Update()
    {
        // Remote copies interpolate; on the server they wait until the player is completely loaded
        // in.
        if (!isLocalPlayer && (!isServer || cmds.completelyLoadedIn))
        {
            applyState();
        }

        if (hasAuthority && matchStarted && cmds.completelyLoadedIn)
        {
            timer += Time.deltaTime;
            // Sends at most once per syncInterval, about 14 times a second at 0.07 s, and not
            // while dead.
            if (timer >= syncInterval && sendPosition && !connectedController.hpModule.dead)
            {
                UpdateState();
                CmdSendPlayerPosV2(localPlayerState);
                timer = 0;
            }
        }
    }

    public void SnapToPosition(Vector3 position, Quaternion rot)
    {
        currentState.relativePlatform = defaultTransform;
        currentState.relativePosition = position;
        currentState.worldRotation = rot;
        if (connectedController.tpam && !connectedController.tpam.OverridingAnimation())
        {
            transform.position = position;
        }
        // With last equal to current, the next blend covers zero distance, so the player stays at
        // this point until a new state arrives.
        lastState = currentState.CloneState();
        transform.position = position;
        timeSinceLastUpdate = 0f;
    }

    public void SnapToMostRecent()
    {
        if (!connectedController.tpam.OverridingAnimation())
        {
            transform.position = currentState.relativePlatform.transform.TransformPoint(currentState.relativePosition);
        }
        lastState = currentState.CloneState();
    }

    public void Reposition()
    {
        if (connectedController.tpam && !connectedController.tpam.OverridingAnimation() && currentState.relativePlatform)
        {
            // Uses the relativePosition field cached by interpolate, not currentState's own value.
            transform.position = currentState.relativePlatform.transform.TransformPoint(relativePosition);
        }
    }

    private void applyState()
    {
        timeSinceLastUpdate += Time.deltaTime;
        // Example: 0.042 s after a packet, blend = 0.042 / 0.084 = 0.5, halfway; at 0.168 s it is
        // 2, one full step beyond currentState.
        blend = Mathf.Clamp(timeSinceLastUpdate / (syncInterval * 1.2f), 0.0f, maxExtrap);
        if (currentState != null && lastState != null)
        {
            interpolate(blend);
            animate();
            lerpToRot(blend);
        }
    }

    public void setNewState(BattlePlayerSync.PlayerState newState)
    {
        // Holds lastState's rotation where the blend had reached, so the next rotation blend
        // starts from what was shown.
        lastState.worldRotation = Quaternion.SlerpUnclamped(lastState.worldRotation, currentState.worldRotation, blend);
        // Running average that moves 10% toward each measured gap between packets.
        estimatedInterval = Mathf.Lerp(estimatedInterval, timeSinceLastUpdate, 0.1f);
        timeSinceLastUpdate = 0f;


        if (!newState.relativePlatform)
        {
            newState.relativePlatform = defaultTransform;
        }

        // Starts the next blend from the position shown now, expressed in the new platform's
        // space, so the player does not jump when a packet arrives.
        lastState.relativePosition = newState.relativePlatform.transform.InverseTransformPoint(transform.position);

        lastState.relativePlatform = newState.relativePlatform;



        currentState = newState;
        
        
        // Takes the current lean as the start of the next lean blend; reading it needs an
        // initialized skeleton.
        if (!isLocalPlayer && isClient && connectedController.tpam.skeleton.isInitialized)
        {
            lastSetLean = connectedController.tpam.GetLean();
        }
    }

    [SerializeField]
    float estimatedInterval;

    private void interpolate(float percentTravelled)
    {
        // initial values

        if (lastState.relativePlatform)
        {

            lastPosition = lastState.relativePlatform.transform.TransformPoint(lastState.relativePosition);
        }
        else
        {
            lastPosition = lastState.relativePosition;
        }


        if (currentState.relativePlatform)
        {
            currentPosition = currentState.relativePlatform.transform.TransformPoint(currentState.relativePosition);
        }
        else
        {
            currentPosition = currentState.relativePosition;
        }

        // Full offset from last to current state, which animate uses to decide whether the player
        // is walking.
        movement = currentPosition - lastPosition;


        if (!connectedController.tpam.OverridingAnimation() && !connectedController.hpModule.piloting)
        {
            // LerpUnclamped lets a blend above 1 extrapolate along the same direction.
            transform.position = Vector3.LerpUnclamped(lastPosition, currentPosition, percentTravelled);
        }

        if (currentState.relativePlatform)
        {
            // Cached in platform space for Reposition.
            relativePosition = currentState.relativePlatform.transform.InverseTransformPoint(transform.position);
        }
    }

    public void SetLastPosition(GameObject platform, Vector3 p)
    {
        // Sets both states to one point so interpolation holds still there.
        lastState.relativePlatform = platform;
        lastState.relativePosition = platform.transform.InverseTransformPoint(p);
        currentState.relativePlatform = platform;
        currentState.relativePosition = lastState.relativePosition;
    }

    private void lerpToRot(float percentTravelled)
    {
        transformHelper.rotation = currentState.worldRotation;



        // LEAN
        if (isClient)
        {
            // Maps pitch to a lean between 0 and 1. Level gives x = 0, so (85 - 0) / 170 = 0.5.
            // Pitching down 85 degrees gives 0, and up 85 gives x = 275, so 1. Slightly up, x =
            // 359, gives about 0.506.
            float lean = transformHelper.localEulerAngles.x;
            if (lean < 270f)
            {
                lean = (85f - lean) / 170f;
            }
            else
            {
                lean = 1.0f - ((lean - 275f)) / 170f;
            }

            if (connectedController.tpam)
            {
                connectedController.tpam.SetLean(Mathf.LerpUnclamped(lastSetLean, lean, percentTravelled));
            }
        }

        // HEAD LOOK
        if (connectedController.tpam.AnimateLook())
        {
            // MOVING BODY and LOOKING

            Vector3 tmp = lastState.worldRotation.eulerAngles;
            // Keeps only yaw, so the body turns without pitching or rolling.
            tmp = new Vector3(0, tmp.y, 0);
            Quaternion rotFromFirst = Quaternion.Euler(tmp);

            Vector3 tmp2 = currentState.worldRotation.eulerAngles;
            tmp2 = new Vector3(0, tmp2.y, 0);

            transform.rotation = Quaternion.SlerpUnclamped(rotFromFirst, Quaternion.Euler(tmp2), percentTravelled);
        }
        else
        {
            // normal
            if (connectedController.tpam.swivelTorso)
            {
                // Expresses both head rotations relative to the animator root; the negated yaw of
                // their blend becomes the torso swivel.
                Quaternion anchorRot = Quaternion.Inverse(connectedController.tpam.transform.rotation);
                Quaternion lastHeadRotFromAnchor = lastState.worldRotation * anchorRot;
                Quaternion currentHeadRotFromAnchor = currentState.worldRotation * anchorRot;

                Quaternion tmp = Quaternion.SlerpUnclamped(lastHeadRotFromAnchor, currentHeadRotFromAnchor, percentTravelled);

                Vector3 tmp2 = tmp.eulerAngles;
                connectedController.tpam.swivelOverride = -tmp2.y;
            }
        }

    }

    private void animate()
    {
        if (connectedController.tpam)
        {
            // Counts as walking when the two states are more than 0.05 units apart.
            if (movement.magnitude > 0.05f && !connectedController.hpModule.piloting)
            {
                connectedController.tpam.setWalkingState(true);
            }
            else
            {
                connectedController.tpam.setWalkingState(false);
            }
        }
    }

    private void UpdateState()
    {
        // Only a platform whose root carries a NetworkIdentity is sent; otherwise the world
        // position goes out with no platform.
        if (connectedController.activePlatform != null && connectedController.activePlatform.root.GetComponent<NetworkIdentity>())
        {
            localPlayerState.relativePosition = connectedController.activePlatform.root.InverseTransformPoint(transform.position);
            localPlayerState.relativePlatform = connectedController.activePlatform.root.gameObject;
        }
        else
        {
            localPlayerState.relativePosition = transform.position;
            localPlayerState.relativePlatform = null;
        }
        
        // Body rotation times camera local rotation, so camera pitch travels in worldRotation and
        // receivers read it back as lean.
        localPlayerState.worldRotation = transform.rotation * connectedController.cam.transform.localRotation;
    }
}
