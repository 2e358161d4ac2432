/*
 * Drives a ship part that turns and tilts, such as a turret or its control station, and keeps a
 * group of linked parts aiming together. Turn and tilt are stored as fractions from 0 to 1 between
 * two reference rotations. Each frame, Update moves the actual values toward the desired values
 * and poses the transforms. While a player channels the part, AdjustCollision turns camera or
 * keyboard input into desired values for every group member, with an optional collision step, and
 * sends them to the server as a batch every 0.1 seconds. AdjustAI does the same job for AI pilots.
 * When the ship is finalized, a breadth-first search over part neighbours merges nearby
 * connectable turnables into one shared TurnGroup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Turnable : Activatable
{
    /// <summary>
    /// A negative value means no group is set, and InitializeTurnable then takes the part's own
    /// group number.
    /// </summary>
    [SerializeField]
    int weaponGroup = -1;
    /// <summary>
    /// Current turn as a fraction from 0 (turnTransform0 pose) to 1 (turnTransform1 pose). When
    /// loopInput is set, it is a fraction of a full 360-degree turn instead.
    /// </summary>
    public float turn = 0.5f;
    public float tilt = 0.5f;
    /// <summary>
    /// Target values that SeekDesiredValues moves turn and tilt toward at a limited rate. Input,
    /// network batches and AI all write here, never to turn and tilt directly.
    /// </summary>
    public float desiredTurn = 0.5f;
    public float desiredTilt = 0.5f;
    /// <summary>
    /// Rest pose that the brake input eases the part back to. ResetOrientation sets it, and so does
    /// the group merge when a control station copies another part's pose.
    /// </summary>
    public float dfTurn = 0.5f;
    public float dfTilt = 0.5f;
    [SerializeField]
    public float turnSpeed = 1;
    [SerializeField]
    public float tiltSpeed = 1;
    [SerializeField]
    float tiltDirection = 1;

    float startTurn;
    float startTilt;
    [SerializeField]
    public float projectileSpeed = 1;
    /// <summary>
    /// The value -1 marks a control station. The group merge lets a station link to a turret of any
    /// type and then copies that turret's type. Two stations never link to each other, and two
    /// turrets link only when their types match.
    /// </summary>
    public int turnableType;
    [NonSerialized]
    public int originalTurnableType;
    [SerializeField]
    bool requireSameGroup;
    [SerializeField]
    bool requireAlignment;

    [NonSerialized, HideInInspector]
    float timeChanneled;

    /// <summary>
    /// Shared by reference among all linked turnables once they merge, so a change to its set or
    /// counters is seen by the whole group.
    /// </summary>
    TurnGroup turnGroup = new TurnGroup();

    [SerializeField]
    bool connect;
    [SerializeField]
    public float dropRate;
    [SerializeField]
    protected Vector3 forwardDirection = new Vector3(0f, 1f, 0f);
    [SerializeField]
    private Transform turnTransform;
    [SerializeField]
    private Transform turnTransform0;
    Quaternion turn0;
    [SerializeField]
    private Transform turnTransform1;
    Quaternion turn1;
    [SerializeField]
    private Transform tiltTransform;
    [SerializeField]
    private Transform tiltTransform0;
    Quaternion tilt0;
    [SerializeField]
    private Transform tiltTransform1;
    Quaternion tilt1;
    [SerializeField]
    private bool cameraControlled;
    Transform transformHelper;
    [NonSerialized]
    public Turnable cameraRefrence;
    [SerializeField]
    private int tiltAxis;
    [SerializeField]
    bool keyboardControlled = true;
    [SerializeField]
    private int turnAxis = 1;
    [SerializeField]
    private float cameraTurnCorrection = 0f;
    [SerializeField]
    private float cameratiltCorrection = 180f;
    [SerializeField]
    private bool checkCollisions;
    [SerializeField]
    private BoxCollider[] collidersToCheck;
    /// <summary>
    /// Layer mask passed to Physics.CheckBox in MovementWouldCollide.
    /// </summary>
    int collisionLayer = 1074268417;
    [SerializeField]
    private Collider[] collidersToHide;
    [SerializeField]
    public bool loopInput;
    /// <summary>
    /// Fraction of the turn range per degree. It converts angles in degrees into the normalized
    /// turn values, for example 1/90 when the two poses are 90 degrees apart.
    /// </summary>
    float oneDegreeTurn;
    float oneDegreeTilt;
    [SerializeField]
    private bool nonDefaultStart;
    [SerializeField]
    private float startTurnAngle;
    [SerializeField]
    private float startTiltAngle;
    [SerializeField]
    private bool singlePivot = true;

    [Serializable]
    public struct TurnablePosition
    {
        public float turn;
        public float tilt;
        public TurnablePosition(float turn, float tilt)
        {
            this.turn = turn;
            this.tilt = tilt;
        }
    }
    /// <summary>
    /// Set to -1 when the part sits upside down relative to the ship. Normalized values are then
    /// mirrored around 0.5 when they are shared with parts of the other orientation.
    /// </summary>
    float inversion = 1;

    [SerializeField]
    float firingSlow = 0.4f;
    /// <summary>
    /// Starts high so that no firing slowdown applies before ApplyFiringSlow is first called.
    /// </summary>
    float firingSlowTimer = 100;
    [SerializeField]
    public int maxDepth = 3;

    playerHP user;
    [SerializeField]
    private bool animateInput;
    [SerializeField]
    private bool canFireGroup;
    Vector3 lastTargetDirection = Vector3.forward;

    readonly string channelingToolTip = @"Hold W/S: Turn
Hold A/D: Tilt
Hold F:Recenter";
    readonly string channelingToolTipCameraControl = @"Hold W/S: Turn
Hold A/D: Tilt
Hold F:Recenter
Hold RMB: Aim";
    CrosshairManager.ExtraCHDot chDot;
    bool lastControlWasCamera;

    Quaternion turnQ;
    Quaternion tiltQ;
    Vector3 eulerRotation;

    [SerializeField]
    string channelingNote;
    [SerializeField]
    bool liteCrosshairControl;
    /// <summary>
    /// Reads through to the shared TurnGroup, so every member of a merged group returns the same
    /// set.
    /// </summary>
    public HashSet<Turnable> connectedTurnables { get { return turnGroup.connectedTurnables; } }
    private class TurnGroup
    {
        public int controlStations;
        public bool checksCollisions;
        [NonSerialized]
        public HashSet<Turnable> connectedTurnables = new HashSet<Turnable>();
    }
    /// <summary>
    /// Caches the reference rotations and derives the per-degree fractions before any input runs.
    /// The part adds itself to its own group so that group loops also drive this part.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        sp.syncState += SyncState;
        sp.initialize += InitializeTurnable;
        turn0 = turnTransform0.localRotation;
        turn1 = turnTransform1.localRotation;
        if (loopInput)
        {
            // A looping turn covers a full circle, so one degree is 1/360 whatever the two
            // reference poses are.
            oneDegreeTurn = 1f / 360;
        }
        else
        {
            // Example: if turn0 and turn1 are 120 degrees apart, oneDegreeTurn is 1/120 and a
            // 60-degree offset becomes 0.5. Equal poses fall back to 1/360 so the division by zero
            // is avoided.
            var Angle = Quaternion.Angle(turn0, turn1);
            if (Angle != 0)
            {
                oneDegreeTurn = 1f / Angle;
            }
            else
            {
                oneDegreeTurn = 1f / 360;
            }
        }
        tilt0 = tiltTransform0.localRotation;
        tilt1 = tiltTransform1.localRotation;
        oneDegreeTilt = 1f / Quaternion.Angle(tilt0, tilt1);
        connectedTurnables.Add(this);
        if (nonDefaultStart)
        {
            ResetOrientation();
        }
        if (cameraControlled)
        {
            transformHelper = new GameObject().transform;
        }
        cameraRefrence = this;
        originalTurnableType = turnableType;
        // Each control station counts itself once. The merge sums these counts and refuses new
        // stations once a group passes 3.
        if (turnableType == -1)
        {
            turnGroup.controlStations++;
        }
        turnGroup.checksCollisions = checkCollisions;
    }

    private void ResetOrientation()
    {
        // Converts the configured start angle from degrees to a fraction. Example: startTurnAngle
        // 30 with oneDegreeTurn 1/90 gives 0.333 for turn, desiredTurn and dfTurn. The method is
        // also hooked to shipRebuildFinished, so a rebuild restores this pose.
        dfTurn = desiredTurn = turn = startTurnAngle * oneDegreeTurn;
        dfTilt = desiredTilt = tilt = startTiltAngle * oneDegreeTilt;
    }

    /// <summary>
    /// Runs when the ship part initializes, once sp.sm is available. It binds to the ship, picks
    /// the weapon group and schedules the linking search for ship finalization.
    /// </summary>
    public void InitializeTurnable()
    {
        sm = sp.sm;
        if (weaponGroup < 0)
        {
            weaponGroup = sp.groupNum;
        }
        if (sm.isAI)
        { maxDepth += 4; };
        if (connect)
        {
            sm.SubscribeFinalize(FindConnectedTurnables);
        }
        // A dot product below -0.25 means the part's up axis points mostly against the ship's up
        // axis, so its normalized controls act in reverse.
        if (Vector3.Dot(sm.transform.up, transform.up) < -0.25f)
        {
            inversion = -1f;
        }
        sm.shipRebuildFinished += ResetOrientation;
    }

    void FindConnectedTurnables()
    {
        CheckForConnectedTurnablesBreadth(sp, maxDepth);
    }

    /// <summary>
    /// Depth-first walk that passes through parts that cannot connect, counting depth against
    /// depthMax. When it reaches an eligible connectable turnable, it adds it and starts a fresh
    /// search from there with depth 0, an empty visited set and that turnable's own maxDepth. The
    /// walk can thus chain through linked turrets.
    /// </summary>
    void CheckForConnectedTurnablesDepth(shipPart s, int depth, int depthMax, HashSet<int> checkedParts)
    {
        if (depth > depthMax)
        {
            return;
        }
        // HashSet.Add returns false for a part already visited, which stops cycles in the
        // neighbour graph.
        if (!checkedParts.Add(s.partNum))
        {
            return;
        }
        foreach(int n in s.props.neighbors)
        {
            if(n != s.partNum) {
                var turnable = sm.sProps.parts[n].GetComponent<Turnable>();
                if (turnable && turnable.connect)
                {
                    if (!connectedTurnables.Contains(turnable) && 
                        !(requireAlignment && Vector3.Dot(sm.sProps.parts[n].transform.forward, transform.forward) < .9f) && 
                        !(requireSameGroup && turnable.weaponGroup != weaponGroup))
                    {
                        connectedTurnables.Add(turnable);
                        CheckForConnectedTurnablesDepth(sm.sProps.parts[n], 0, turnable.maxDepth, new HashSet<int>());
                    }
                }
                else
                {
                    CheckForConnectedTurnablesDepth(sm.sProps.parts[n], depth + 1, depthMax, checkedParts);
                }
            }
        }
    }

    /// <summary>
    /// Breadth-first search from startPart, one neighbour layer per pass, up to depthMax layers.
    /// Each eligible connectable turnable found is merged with this part's group. exempt holds
    /// visited part numbers, and temp holds the current frontier.
    /// </summary>
    void CheckForConnectedTurnablesBreadth(shipPart startPart, int depthMax)
    {
        HashSet<int> exempt = new HashSet<int>();
        int depth = 0;
        int openThings = 1;
        HashSet<int> temp = new HashSet<int> { startPart.partNum };
        for (; openThings != 0; depth++)
        {
            // Stops after depthMax layers even when the frontier is not empty. Example: with
            // maxDepth 3, only parts up to 3 neighbour hops away are examined.
            if (depth >= depthMax)
            { break; }
            var newTemp = new HashSet<int>();
            openThings = 0;
            foreach (var part in temp)
            {
                exempt.Add(part);
                foreach (var n in sm.sProps.parts[part].props.neighbors)
                {
                    if (!exempt.Contains(n))
                    {
                        newTemp.Add(n);
                        // Counts parts queued for the next layer. A pass that queues none ends the
                        // loop.
                        openThings++;
                        var turnable = sm.sProps.parts[n].GetComponent<Turnable>();
                        // Skips turnables that already share this group, so that a group does not
                        // merge with itself.
                        if (turnable && turnable.connect && turnable.turnGroup != turnGroup)
                        {
                            // All must hold: forward axes within the alignment limit when
                            // required, the same weapon group when required, compatible types, and
                            // the station limit not exceeded on either side. For types, 2 and 2 or
                            // 2 and -1 pass, while 2 and 3 or -1 and -1 fail.
                            if (
                                !(requireAlignment && Vector3.Dot(turnable.transform.forward, transform.forward) < .9f) &&
                                !(requireSameGroup && turnable.weaponGroup != weaponGroup) &&
                                !(!(turnable.turnableType == turnableType || turnableType == -1 || turnable.turnableType == -1) || (turnableType == -1 && turnable.turnableType == -1)) &&
                                !(turnable.turnGroup.controlStations > 3 && turnableType == -1) &&
                                !(turnGroup.controlStations > 3 && turnable.turnableType == -1)
                                )
                            {
                                // A station joining a turret takes over the turret's type, its
                                // current pose as its rest pose, its camera reference and its
                                // looping mode, so that both start out aligned.
                                if (turnableType == -1)
                                {
                                    turnableType = turnable.turnableType;
                                    dfTurn = turn = desiredTurn = turnable.turn;
                                    dfTilt = tilt = desiredTilt = turnable.tilt;
                                    cameraRefrence = turnable.cameraRefrence;
                                    loopInput |= turnable.loopInput;
                                }
                                else if (turnable.turnableType == -1)
                                {
                                    turnable.turnableType = turnableType;
                                    turnable.dfTurn = turnable.turn = turnable.desiredTurn = turn;
                                    turnable.dfTilt = turnable.tilt = turnable.desiredTilt = tilt;
                                    turnable.cameraRefrence = cameraRefrence;
                                    turnable.loopInput |= loopInput;
                                }
                                // Builds a new set holding both groups' members and shares one
                                // TurnGroup object among them. The loop below repoints every
                                // member, including those from the other group, so all of them see
                                // the merged set and the summed station count.
                                var combinedGroup = new HashSet<Turnable>(connectedTurnables);
                                combinedGroup.UnionWith(turnable.connectedTurnables);
                                turnGroup.connectedTurnables = combinedGroup;
                                turnGroup.checksCollisions |= turnable.turnGroup.checksCollisions;
                                turnGroup.controlStations += turnable.turnGroup.controlStations;
                                foreach (var t in combinedGroup)
                                {
                                    t.turnGroup = turnGroup;
                                }
                            }
                        }
                    }
                }
            }
            temp = newTemp;
        }
    }

    /// <summary>
    /// Picks the first member, in the set's enumeration order, that is alive and was not originally
    /// a control station. It falls back to this part when no such member exists.
    /// </summary>
    void FindNewCameraRefrence()
    {
        foreach (var t in connectedTurnables)
        {
            if (t.originalTurnableType != -1 && t.sp.alive)
            {
                cameraRefrence = t;
                return;
            }
        }
        cameraRefrence = this;
    }

    /// <summary>
    /// Both parts end up with the lower of their turn speeds and the lower of their tilt speeds.
    /// </summary>
    void MinimizeSpeeds(Turnable t)
    {
        t.turnSpeed = turnSpeed = Mathf.Min(turnSpeed, t.turnSpeed);
        t.tiltSpeed = tiltSpeed = Mathf.Min(tiltSpeed, t.tiltSpeed);
    }

    void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        // The float bits are sent unchanged as a uint (reinterpreted with BitConverter, not
        // converted by value), under entry keys 19 for turn and 20 for tilt.
        syncMessage.AddEntry(sp.partNum, 19, BitConverter.ToUInt32(BitConverter.GetBytes(turn), 0));
        syncMessage.AddEntry(sp.partNum, 20, BitConverter.ToUInt32(BitConverter.GetBytes(tilt), 0));
    }

    /// <summary>
    /// A player counts as the user if they mounted the part, or if the ship is AI-controlled and
    /// its pilot is that player's object.
    /// </summary>
    public bool IsPlayerUser(playerHP php)
    {
        if (user == php)
        { return true; }
        if (sm.isAI && sm.pilot == php.gameObject)
        { return true; }
        return false;
    }

    /// <summary>
    /// Returns false without changing anything when someone already uses the part. Otherwise it
    /// records the user on every linked turnable and gives that player the weapon group.
    /// </summary>
    public bool SetUser(playerHP php)
    {
        if (user)
        { return false; }
        foreach (var t in connectedTurnables)
        {
            t.SyncUser(php);
        }
        sm.SetWeaponGroupOwner(weaponGroup, php.gameObject);
        return true;
    }

    public void SyncUser(playerHP php)
    {
        user = php;
    }

    /// <summary>
    /// Only the current user can dismount, so a mismatched player leaves the group untouched.
    /// </summary>
    public void DismountUser(playerHP php)
    {
        if (user == php)
        {
            foreach (var t in connectedTurnables)
            {
                t.SyncUser(null);
            }
            sm.SetWeaponGroupOwner(weaponGroup, null);
        }
    }

    protected virtual void Update()
    {
        firingSlowTimer += Time.deltaTime;
        // In this mode the transforms do not show the actual pose. They swing toward turn0 or
        // turn1, depending on which way the value is still moving, or toward the midpoint once it
        // has arrived, at 50 degrees per second. The values still advance so that the logic keeps
        // running.
        if (animateInput)
        {
            var turnDir = desiredTurn - turn;
            if (turnDir != 0)
            {
                // The sign of the remaining difference is mapped to 0 or 1. Example: desired 0.7
                // and current 0.4 give +1, so the pose leans to turn1.
                turnDir = Mathf.Clamp01(Mathf.Sign(turnDir));
            }
            else
            {
                turnDir = 0.5f;
            }
            var tiltDir = desiredTilt - tilt;
            if (tiltDir != 0)
            {
                tiltDir = Mathf.Clamp01(Mathf.Sign(tiltDir));
            }
            else
            {
                tiltDir = 0.5f;
            }
            turnTransform.localRotation = Quaternion.RotateTowards(turnTransform.localRotation, Quaternion.Lerp(turn0, turn1, turnDir), Time.deltaTime * 50);
            tiltTransform.localRotation = Quaternion.RotateTowards(tiltTransform.localRotation, Quaternion.Lerp(tilt0, tilt1, tiltDir), Time.deltaTime * 50);
            SeekDesiredValues();
        }
        else
        {
            SeekDesiredValues();
            MoveTransformsToValues();
        }
    }
    public void ApplyFiringSlow()
    {
        // The timer is set negative, so the slowdown lasts its full strength for 2 seconds before
        // it starts easing off.
        firingSlowTimer = -2;
    }
    float GetFiringSlow()
    {
        // Lerp clamps its factor, so the result is firingSlow while the timer is 0 or less. It
        // then rises to 1 over half a second. Example: with the defaults, a timer of 0.25 gives a
        // factor of 0.7.
        return Mathf.Lerp(firingSlow, 1f, firingSlowTimer / 0.5f);
    }
    void MoveTransformsToValues()
    {
        if (singlePivot)
        {
            // One pivot carries both rotations, with tilt applied after turn in the turn
            // transform's local frame.
            turnTransform.localRotation = Quaternion.Lerp(turn0, turn1, turn) * Quaternion.Lerp(tilt0, tilt1, tilt);
        }
        else
        {
            if (loopInput)
            {
                Vector3 temp = Vector3.zero;
                // A looping turn resets to turn0 and then rotates about the world axis chosen by
                // turnAxis, by turn times 360 degrees.
                temp[turnAxis] = turn * 360;
                turnTransform.localRotation = turn0;
                turnTransform.Rotate(temp, Space.World);
            }
            else
            {
                turnTransform.localRotation = Quaternion.Slerp(turn0, turn1, turn);
            }
            tiltTransform.localRotation = Quaternion.Slerp(tilt0, tilt1, tilt);
            if (chDot != null)
            {
                // Feeds the extra crosshair dot with the barrel's world direction and the last aim
                // direction, for display while the part is channeled.
                chDot.forward = tiltTransform.TransformDirection(forwardDirection);
                chDot.target = lastTargetDirection;
            }
        }
    }
    void SeekDesiredValues()
    {
        if (loopInput)
        {
            // Works in degrees so that MoveTowardsAngle takes the short way across the wrap.
            // Example: turn 0.95 and desired 0.05 (342 and 18 degrees) move forward through 360
            // instead of back across the whole circle.
            turn = Mathf.MoveTowardsAngle(turn * 360, desiredTurn * 360, Time.deltaTime * turnSpeed * 360 * GetFiringSlow()) / 360;
        }
        else
        {
            turn = Mathf.MoveTowards(turn, desiredTurn, Time.deltaTime * turnSpeed * GetFiringSlow());
        }
        tilt = Mathf.MoveTowards(tilt, desiredTilt, Time.deltaTime * tiltSpeed * GetFiringSlow());
    }

    /// <summary>
    /// Converts a world aim direction into normalized turn (dtr) and tilt (dtl) targets for this
    /// part. It measures signed angles in planes taken from the reference transforms, then scales
    /// them by the per-degree fractions.
    /// </summary>
    public void GetCameraTurn(out float dtr, out float dtl, Vector3 dir)
    {
        lastTargetDirection = dir;
        Vector3 forward;
        Vector3 right;
        // turnAxis chooses which local axis of turnTransform0 is the rotation axis (right) and
        // which is the zero direction (forward). Values other than 1 and 2 use the up-right pair.
        switch (turnAxis)
        {
            default:
                forward = turnTransform0.up;
                right = turnTransform0.right;
                break;
            case 1:
                forward = turnTransform0.forward;
                right = turnTransform0.up;
                break;
            case 2:
                forward = turnTransform0.right;
                right = turnTransform0.forward;
                break;
        }

        // Example: a direction 45 degrees from forward around the axis, with no correction and
        // oneDegreeTurn 1/90, gives dtr 0.5. A result of -30 degrees gives -0.333, which is
        // clamped to 0 below.
        dtr = Vector3.SignedAngle(forward, Vector3.ProjectOnPlane(dir, right), right);
        dtr += cameraTurnCorrection;
        // Without looping, angles past 180 after the correction are reset to 0 instead of being
        // clamped.
        if (!loopInput && dtr > 180)
        {
            dtr = 0;
        }
        dtr *= oneDegreeTurn;
        if (loopInput)
        {
            dtr = Mathf.Repeat(dtr, 1f);
        }
        else
        {
            dtr = Mathf.Clamp01(dtr);
        }
        // turnTransform is posed for the computed turn while the tilt axes are read, then restored
        // at the end, so only the returned values change.
        Quaternion storeTurn = turnTransform.localRotation;
        if (loopInput)
        {
            Vector3 temp = Vector3.zero;
            temp[turnAxis] = dtr * 360;
            turnTransform.localRotation = turn0;
            turnTransform.Rotate(temp, Space.World);
        }
        else
        {
            turnTransform.localRotation = Quaternion.Slerp(turn0, turn1, turn);
        }

        switch (tiltAxis)
        {
            default:
                forward = tiltTransform0.up;
                right = tiltTransform0.right;
                break;
            case 1:
                forward = tiltTransform0.forward;
                right = tiltTransform0.up;
                break;
            case 2:
                forward = tiltTransform0.right;
                right = tiltTransform0.forward;
                break;
        }
        dtl = Vector3.SignedAngle(forward, Vector3.ProjectOnPlane(dir, right), right);
        // Example: with the default correction of 180 and oneDegreeTilt 1/90, a signed angle of
        // -135 degrees becomes 45 degrees, so dtl is 0.5.
        dtl += cameratiltCorrection;
        dtl *= oneDegreeTilt;
        dtl = Mathf.Clamp01(dtl);

        turnTransform.localRotation = storeTurn;
    }

    /// <summary>
    /// Limits a target to one frame's worth of motion from the current pose, using the same rates
    /// and firing slowdown as SeekDesiredValues. Collision checks then test only the step about to
    /// be taken.
    /// </summary>
    void SpeedClampAdjustments(float dtr, float dtl, out float dtrClamped, out float dtlClamped)
    {
        if (loopInput)
        {
            dtrClamped = Mathf.MoveTowardsAngle(turn * 360, dtr * 360, Time.deltaTime * turnSpeed * 360 * GetFiringSlow()) / 360;
        }
        else
        {
            dtrClamped = Mathf.MoveTowards(turn, dtr, Time.deltaTime * turnSpeed * GetFiringSlow());
        }
        dtlClamped = Mathf.MoveTowards(tilt, dtl, Time.deltaTime * tiltSpeed * GetFiringSlow());
    }

    /// <summary>
    /// Called every frame while a player channels the part. It fires the matching fixed cannons
    /// when group firing is enabled, the cursor is hidden, the local player owns this weapon group
    /// and left click is held. It then processes aiming input.
    /// </summary>
    public override void BeingChanneled()
    {
        if (canFireGroup && !Cursor.visible && sm.GetWeaponGroupOwner(weaponGroup) == playercontrol.localPC.gameObject && UniversalInput.currentInput.GetButton(UniversalControl.leftClick))
        {
            foreach (var f in sm.sProps.fixedCannons)
            {
                if (f.sp.groupNum == weaponGroup)
                {
                    f.AttemptDirectFire(playercontrol.localPC);
                }
            }
        }
        AdjustCollision();
    }

    /// <summary>
    /// Turns the local player's input into desired values for all linked turnables. With right
    /// click held and camera control enabled, each member aims itself at the target under the
    /// crosshair. Otherwise keyboard axes nudge this part's values, and those values are pushed to
    /// the group. The result is sent to the server at most every 0.1 seconds.
    /// </summary>
    void AdjustCollision()
    {
        // A destroyed camera reference is replaced first, because its inversion decides the input
        // direction below.
        if (!cameraRefrence.sp.alive)
        {
            FindNewCameraRefrence();
        }
        var inv = cameraRefrence.inversion;
        var localTurn = turn;
        var localTilt = tilt;

        if (liteCrosshairControl)
        {
            CrosshairManager.crosshair.baseBloomMult = 1;
        }
        if (cameraControlled && UniversalInput.currentInput.GetButton(UniversalControl.rightClick))
        {
            float newTurn;
            float newTilt;
            Vector3 worldTargetPosition = playercontrol.localPC.camCon.GetNearestTargetUnderCrosshair(sm.transform);
            foreach (var t in connectedTurnables)
            {
                if (t.sp.alive)
                {
                    // Each member aims from its own tilt pivot, so separated barrels converge on
                    // the same point. When a drop rate is set, the vertical part of the direction
                    // is raised to allow for projectile drop.
                    var dir = worldTargetPosition - t.tiltTransform.position;
                    if (t.dropRate > 0) { dir.y = GetDropAdjustment(t.dropRate, t.projectileSpeed, dir); }
                    dir.Normalize();
                    if (t.checkCollisions)
                    {
                        t.GetCameraTurn(out newTurn, out newTilt, dir);
                        t.SpeedClampAdjustments(newTurn, newTilt, out newTurn, out newTilt);
                        t.TryToMoveCollisions(newTurn, newTilt, t.inversion);
                    }
                    else
                    {
                        t.GetCameraTurn(out newTurn, out newTilt, dir);
                        t.SpeedClampAdjustments(newTurn, newTilt, out newTurn, out newTilt);
                        t.desiredTurn = newTurn;
                        t.desiredTilt = newTilt;
                    }
                }
            }

            CrosshairManager.crosshair.baseBloomMult = 1.5f;
            lastControlWasCamera = true;
        }
        else
        {
            if (keyboardControlled)
            {
                bool buttonPressed = false;
                if (UniversalInput.currentInput.GetAxis(UniversalControl.moveForward) > 0)
                {
                    // The moveForward axis drives tilt. Its direction is flipped by the camera
                    // reference's inversion and by tiltDirection, and tilt is clamped to 0..1.
                    localTilt = Mathf.Clamp01(localTilt + Time.deltaTime * tiltSpeed * inv * tiltDirection * GetFiringSlow());
                    buttonPressed = true;
                }
                else if (UniversalInput.currentInput.GetAxis(UniversalControl.moveForward) < 0)
                {
                    localTilt = Mathf.Clamp01(localTilt - Time.deltaTime * tiltSpeed * inv * tiltDirection * GetFiringSlow());
                    buttonPressed = true;
                }
                else if (UniversalInput.currentInput.GetButton(UniversalControl.pilotBrake))
                {
                    localTilt = Mathf.MoveTowards(localTilt, dfTilt, Time.deltaTime * tiltSpeed * GetFiringSlow());
                    buttonPressed = true;
                }

                if (UniversalInput.currentInput.GetAxis(UniversalControl.moveHorizontal) > 0)
                {
                    float delta = Time.deltaTime * turnSpeed * inv * GetFiringSlow();
                    if (loopInput)
                    {
                        // Looping turns wrap around. Example: 0.98 plus a step of 0.05 becomes
                        // 0.03.
                        localTurn = Mathf.Repeat(localTurn + delta, 1f);
                    }
                    else
                    {
                        localTurn = Mathf.Clamp01(localTurn + delta);
                    }
                    buttonPressed = true;
                }
                else if (UniversalInput.currentInput.GetAxis(UniversalControl.moveHorizontal) < 0)
                {
                    float delta = Time.deltaTime * turnSpeed * inv * GetFiringSlow();
                    if (loopInput)
                    {
                        localTurn = Mathf.Repeat(localTurn - delta, 1f);
                    }
                    else
                    {
                        localTurn = Mathf.Clamp01(localTurn - delta);
                    }
                    buttonPressed = true;
                }
                else if (UniversalInput.currentInput.GetButton(UniversalControl.pilotBrake))
                {
                    localTurn = Mathf.MoveTowards(localTurn, dfTurn, Time.deltaTime * turnSpeed * GetFiringSlow());
                    buttonPressed = true;
                }

                if (buttonPressed) { lastControlWasCamera = false; }
                // After camera aiming ends, nothing is pushed until a key is pressed. The group
                // then keeps its camera-aimed pose instead of snapping to this part's own values.
                if (!lastControlWasCamera)
                {
                    // Members that check collisions are moved one safe step at a time. The others
                    // then receive the raw values directly.
                    foreach (var t in connectedTurnables)
                    {
                        if (t.checkCollisions && t.sp.alive)
                        {
                            float newTurn;
                            float newTilt;
                            t.SpeedClampAdjustments(localTurn, localTilt, out newTurn, out newTilt);
                            t.TryToMoveCollisions(newTurn, newTilt, inversion);
                        }
                    }
                    foreach (var t in connectedTurnables)
                    {
                        if (!t.checkCollisions && t.sp.alive)
                        {
                            t.desiredTurn = localTurn;
                            t.desiredTilt = localTilt;
                        }
                    }
                }
            }
        }
        timeChanneled += Time.deltaTime;
        if (timeChanneled > 0.1f)
        {
            timeChanneled = 0f;
            playercontrol.localPC.cmds.CmdSetTurnableBatch(sm.gameObject, sp.partNum, BuildTurnablePositions());
        }
    }

    /// <summary>
    /// Writes the entries by index in the set's enumeration order. The array needs at least one
    /// entry per member, in the order BuildTurnablePositions produced it.
    /// </summary>
    public void ReceiveTurnableBatch(TurnablePosition[] tps)
    {
        int i = 0;
        foreach (var t in connectedTurnables)
        {
            t.desiredTurn = tps[i].turn;
            t.desiredTilt = tps[i].tilt;
            i++;
        }
    }

    /// <summary>
    /// Packs every member's desired values in the set's enumeration order, which is also the order
    /// the receiving methods apply them in.
    /// </summary>
    TurnablePosition[] BuildTurnablePositions()
    {
        TurnablePosition[] tp = new TurnablePosition[connectedTurnables.Count];
        int i = 0;
        foreach (var t in connectedTurnables)
        {
            tp[i].turn = t.desiredTurn;
            tp[i].tilt = t.desiredTilt;
            i++;
        }
        return tp;
    }

    /// <summary>
    /// Moves the desired values only as far as collisions allow. It tries the full turn-and-tilt
    /// step first, then tilt alone with the turn held, then turn alone with the tilt held. If every
    /// option collides, nothing changes.
    /// </summary>
    public void TryToMoveCollisions(float dtr, float dtl, float inv)
    {
        // if and else statement for if inversion is in the same direction or not
        if (inversion == inv)
        {
            if (MovementWouldCollide(dtr, dtl))
            {
                if (MovementWouldCollide(desiredTurn, dtl))
                {
                    if (!MovementWouldCollide(dtr, desiredTilt))
                    {
                        desiredTurn = dtr;
                    }
                }
                else
                {
                    desiredTilt = dtl;
                }
            }
            else
            {
                desiredTurn = dtr;
                desiredTilt = dtl;
            }
        }
        else // this is for if inversion won't match with the starting point. this will correct for that
        {
            // 0.5 - (x - 0.5) mirrors a value around the middle of its range, for example 0.3
            // becomes 0.7. This matches input meant for the opposite orientation.
            if (MovementWouldCollide(0.5f - (dtr - 0.5f), 0.5f - (dtl - 0.5f)))
            {
                if (MovementWouldCollide(desiredTurn, 0.5f - (dtl - 0.5f)))
                {
                    if (!MovementWouldCollide(0.5f - (dtr - 0.5f), desiredTilt))
                    {
                        desiredTurn = 0.5f - (dtr - 0.5f);
                    }
                }
                else
                {
                    desiredTilt = 0.5f - (dtl - 0.5f);
                }
            }
            else
            {
                desiredTurn = 0.5f - (dtr - 0.5f);
                desiredTilt = 0.5f - (dtl - 0.5f);
            }
        }
    }

    /// <summary>
    /// Collision-limited move for AI control, with any needed mirroring done up front. When the
    /// full step collides, the new turn with the held tilt is tried. If that also collides, tilt is
    /// lowered by one frame's step when that is free.
    /// </summary>
    public void TryToMoveCollisionsAI(float dtr, float dtl, float inv)
    {
        if (inversion != inv)
        {
            dtr = 0.5f - (dtr - 0.5f);
            dtl = 0.5f - (dtl - 0.5f);
        }
        if (MovementWouldCollide(dtr, dtl))
        {
            if (MovementWouldCollide(dtr, desiredTilt))
            {
                float newDTL = Mathf.Clamp01(desiredTilt - Time.deltaTime * tiltSpeed * GetFiringSlow());
                if (!MovementWouldCollide(desiredTurn, newDTL))
                {
                    desiredTilt = newDTL;
                }
            }
            else
            {
                desiredTurn = dtr;
            }
        }
        else
        {
            desiredTurn = dtr;
            desiredTilt = dtl;
        }
    }

    /// <summary>
    /// Applies the same step-then-fallback collision logic as TryToMoveCollisions to every alive
    /// member that checks collisions, mirroring for members of the other orientation. It returns
    /// true after the loop.
    /// </summary>
    public bool CheckConnectedCollisions(float dtr, float dtl, float inv)
    {
        foreach (var t in connectedTurnables)
        {
            if (t.checkCollisions && t.sp.alive)
            {
                if (t.inversion == inv)
                {
                    if (t.MovementWouldCollide(dtr, dtl))
                    {
                        if (t.MovementWouldCollide(t.desiredTurn, dtl))
                        {
                            if (!t.MovementWouldCollide(dtr, t.desiredTilt))
                            {
                                t.desiredTurn = dtr;
                            }
                        }
                        else
                        {
                            t.desiredTilt = dtl;
                        }
                    }
                    else
                    {
                        t.desiredTurn = dtr;
                        t.desiredTilt = dtl;
                    }
                }
                else // this is for if inversion won't match with the starting point. this will correct for that
                {
                    if (t.MovementWouldCollide(0.5f - (dtr - 0.5f), 0.5f - (dtl - 0.5f)))
                    {
                        if (t.MovementWouldCollide(t.desiredTurn, 0.5f - (dtl - 0.5f)))
                        {
                            if (!t.MovementWouldCollide(0.5f - (dtr - 0.5f), t.desiredTilt))
                            {
                                t.desiredTurn = 0.5f - (dtr - 0.5f);
                            }
                        }
                        else
                        {
                            t.desiredTilt = 0.5f - (dtl - 0.5f);
                        }
                    }
                    else
                    {
                        t.desiredTurn = 0.5f - (dtr - 0.5f);
                        t.desiredTilt = 0.5f - (dtl - 0.5f);
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Per-frame aiming for an AI pilot toward dir. The targets come from the camera reference's
    /// geometry, or from its current desired values when the part is not camera-controlled. They
    /// are spread to the whole group, mirrored where orientation differs, and sent through the
    /// pilot's commands component every 0.1 seconds.
    /// </summary>
    public void AdjustAI(Vector3 dir)
    {
        if (!cameraRefrence.sp.alive)
        {
            FindNewCameraRefrence();
        }
        float newTurn;
        float newTilt;
        var inv = cameraRefrence.inversion;
        if (cameraControlled)
        {
            cameraRefrence.GetCameraTurn(out newTurn, out newTilt, dir);
            SpeedClampAdjustments(newTurn, newTilt, out newTurn, out newTilt);
        }
        else
        {
            newTurn = cameraRefrence.desiredTurn;
            newTilt = cameraRefrence.desiredTilt;
        }

        foreach (var t in connectedTurnables)
        {
            if (t.checkCollisions)
            {
                t.TryToMoveCollisionsAI(newTurn, newTilt, inv);
            }
            else
            {
                if (t.inversion == inv)
                {
                    t.desiredTurn = newTurn;
                    t.desiredTilt = newTilt;
                }
                else
                {
                    t.desiredTurn = 0.5f - (newTurn - 0.5f);
                    t.desiredTilt = 0.5f - (newTilt - 0.5f);
                }
            }
        }
        timeChanneled += Time.deltaTime;
        if (timeChanneled > 0.1f)
        {
            timeChanneled = 0f;
            sm.pilot.GetComponent<commands>().CmdSetTurnableBatch(sm.gameObject, cameraRefrence.sp.partNum, BuildTurnablePositions());
        }
    }

    /// <summary>
    /// Tests whether moving one small step from the current pose toward the target would overlap
    /// the collision layers. It poses the transforms 3 degrees past the current values in the
    /// target's direction, box-checks every listed collider, and then restores the rotations.
    /// Nothing moves visibly between the save and the restore.
    /// </summary>
    public bool MovementWouldCollide(float dtr, float dtl)
    {
        // No requested motion means the current pose is kept, so no collision is reported.
        if (dtr == turn && dtl == tilt) { return false; }

        // Colliders listed here are switched off during the test so that they cannot trigger the
        // box checks against themselves.
        foreach (var c in collidersToHide)
        {
            c.enabled = false;
        }

        turnQ = turnTransform.localRotation;
        tiltQ = tiltTransform.localRotation;
        if (dtr != turn)
        {
            if (loopInput)
            {
                float delta = dtr - turn;
                // A difference of more than half a turn is shorter the other way around. Example:
                // turn 0.9 and dtr 0.1 give -0.8, which flips to +0.8 and so steps forward across
                // the wrap.
                if (Mathf.Abs(delta) > 0.5f)
                {
                    delta = -delta;
                }
                delta = Mathf.Sign(delta);
                eulerRotation = Vector3.zero;
                eulerRotation[turnAxis] = (delta * oneDegreeTurn * 3 + turn) * 360;
                turnTransform.localRotation = turn0;
                turnTransform.Rotate(eulerRotation, Space.World);
            }
            else
            {
                turnTransform.localRotation = Quaternion.Slerp(turn0, turn1, Mathf.Sign(dtr - turn) * oneDegreeTurn * 3 + turn);
            }
        }
        if (dtl != tilt)
        {
            tiltTransform.localRotation = Quaternion.Slerp(tilt0, tilt1, Mathf.Sign(dtl - tilt) * oneDegreeTilt * 3 + tilt);
        }
        bool collider = false;
        foreach (var col in collidersToCheck)
        {
            var t = col.transform;
            Vector3 center = t.position + t.TransformVector(col.center);
            // Half extents for CheckBox, scaled by the x component of the lossy scale only.
            Vector3 scale = col.size * (t.lossyScale.x / 2);
            collider |= Physics.CheckBox(center, scale, t.rotation, collisionLayer);
        }
        turnTransform.localRotation = turnQ;
        tiltTransform.localRotation = tiltQ;
        foreach (var c in collidersToHide)
        {
            c.enabled = true;
        }
        return (collider); // returns if the checks found a collision. used for collision checks.
    }

    /// <summary>
    /// Sets this part's targets and, for connectable parts, copies them to every member, mirrored
    /// for members whose inversion differs.
    /// </summary>
    public void SetTurn(TurnablePosition tp)
    {
        desiredTurn = tp.turn;
        desiredTilt = tp.tilt;
        if (connect)
        {
            foreach (var t in connectedTurnables)
            {
                if (t.inversion == inversion)
                {
                    t.desiredTurn = desiredTurn;
                    t.desiredTilt = desiredTilt;
                }
                else // this is for if inversion won't match with the starting point. this will correct for that
                {
                    t.desiredTurn = -(desiredTurn - 0.5f) + 0.5f;
                    t.desiredTilt = -(desiredTilt - 0.5f) + 0.5f;
                }
            }
        }
    }

    /// <summary>
    /// Same index-order application as ReceiveTurnableBatch, so tp needs at least one entry per
    /// member.
    /// </summary>
    public void SetTurnBatch(TurnablePosition[] tp)
    {
        int i = 0;
        foreach (var t in connectedTurnables)
        {
            t.desiredTurn = tp[i].turn;
            t.desiredTilt = tp[i].tilt;
            i++;
        }
    }
    public override void ActivateAbortion(playercontrol activator)
    {
        base.ActivateAbortion(activator);
        // The final batch is sent only if the aim changed since StartChannel recorded the start
        // values.
        if (!(desiredTurn - startTurn == 0) | !(desiredTilt - startTilt == 0))
        {

            playercontrol.localPC.cmds.CmdSetTurnableBatch(sm.gameObject, sp.partNum, BuildTurnablePositions());
        }
        foreach (var t in connectedTurnables)
        {
            if (t.chDot != null)
            {
                CrosshairManager.crosshair.RemoveCHDot(t.chDot);
                t.chDot = null;
            }
        }
        // Asks the server to release the mount after the crosshair dots are cleared locally.
        activator.cmds.CmdDismountTurnable(sm.gameObject, sp.partNum);
    }

    public override string GetNote()
    {
        if (channelling)
        {
            return channelingNote;
        }
        return activateText;
    }

    public override void CrosshairEffects()
    {
        if (!liteCrosshairControl)
        {
            base.CrosshairEffects();
        }
    }

    /// <summary>
    /// Prepares channeling: shows the control tooltip unless lite crosshair mode is on, records the
    /// start pose for ActivateAbortion, requests the mount, and adds a crosshair dot for each alive
    /// member. MoveTransformsToValues updates those dots.
    /// </summary>
    protected override void StartChannel()
    {
        if (!liteCrosshairControl)
        {
            string toolTip = cameraControlled ? channelingToolTipCameraControl : channelingToolTip;
            if(canFireGroup) { toolTip += "\nLMB: Fire"; }
            CrosshairManager.crosshair.SetToolTip(toolTip, 5, false);
            CrosshairManager.crosshair.actText.text = channelingNote;
        }
        else
        {
            CrosshairManager.crosshair.actText.text = string.Empty;
        }
        timeChanneled = 0f;
        startTurn = desiredTurn;
        startTilt = desiredTilt;
        playercontrol.localPC.cmds.CmdMountTurnable(sm.gameObject, sp.partNum);
        foreach (var t in connectedTurnables)
        {
            if (t.sp.alive)
            {
                t.chDot = new CrosshairManager.ExtraCHDot();
                CrosshairManager.crosshair.AddCHDot(t.chDot);
            }
        }
    }

    private void OnDestroy()
    {
        if (transformHelper)
        {
            Destroy(transformHelper.gameObject);
        }
    }

    /// <summary>
    /// Returns the height to aim at so that a projectile falling at dropRate reaches the target,
    /// using the low-arc launch angle formula. Example: speed 10, dropRate 10, horizontal distance
    /// 5, height 0 gives theta (100 - 86.6) / 50 = 0.268, so the aim height becomes 1.34.
    /// </summary>
    static float GetDropAdjustment(float dropRate, float speed, Vector3 worldSpaceTargetDirection)
    {
        float uSqr = speed * speed;
        float uFourth = uSqr * uSqr;
        float y = worldSpaceTargetDirection.y;
        worldSpaceTargetDirection.y = 0;
        float x = worldSpaceTargetDirection.magnitude;
        // A target straight above or below has no horizontal distance, so the original height is
        // returned and the division by zero is avoided.
        if (x <= 0f) { return y; }
        // The square root's argument is floored at 0, so an out-of-range target gets a real angle
        // (v²/(g·x)) instead of NaN.
        float theta = (uSqr - Mathf.Sqrt(Mathf.Max(0f, uFourth - dropRate * (dropRate * x * x + 2 * y * uSqr)))) / (dropRate * x);
        return x * theta;
    }
}
