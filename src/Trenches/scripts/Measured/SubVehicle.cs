/*
 * Lets a player ride and steer a small craft that belongs to a ship part, and keeps every client's
 * copy of it in step. The client whose player rode it last runs its physics: self-levelling and
 * ceiling and buoyancy forces each physics step, plus pilot input while mounted. That client also
 * sends a position message about every 0.05 s through the rider's commands object. Other clients
 * push their rigidbody toward the received pose with PD forces. While docked, a SubVehicleDock
 * parents the vehicle and removes its rigidbody, and undocking rebuilds it from settings cached in
 * Awake. Straying farther than 1250 units from the ship, or colliding too often or too hard,
 * destroys the part.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;


public class SubVehicle : Rideable, ICannonAuthoritySource
{
    [SerializeField, FormerlySerializedAs("a")] Animator animator;
    [SerializeField] Transform bodyRollingTransform;
    /// <summary>
    /// Self-levelling gains used by PassiveLocalControl: each KP multiplies an angle clamped to ±5
    /// degrees, and each KD multiplies how much that angle changed since the previous physics step.
    /// </summary>
    [SerializeField] private float rollCorrectionKP = -2f;
    [SerializeField] private float rollCorrecitonKD = 200f;
    [SerializeField] private float pitchCorrectionKP = -0.5f;
    [SerializeField] private float pitchCorrecitonKD = 20f;
    [SerializeField] private float forwardSpeed = 10f;
    [SerializeField] private float reverseSpeed = 10f;
    [SerializeField] private float pitchSpeed = 10f;
    [SerializeField] private float turnSpeed = 40f;
    [SerializeField] private float verticalSpeed = 500f;
    /// <summary>
    /// Turn torque is scaled by 1 + this × |forward speed|, so at 0.25 and 8 units/s forward,
    /// turning is three times as strong.
    /// </summary>
    [SerializeField] private float turnSpeedVelocityBonus = 0.25f;
    /// <summary>
    /// Start overwrites this inspector value with the game's ceilingStart + 75.
    /// </summary>
    [SerializeField] private float maxHeight = 200f;
    [SerializeField] private float descentForce = 500f;
    [SerializeField] private float buoyantForce = 1000f;
    [SerializeField] private float maxBodyRoll = 20f;
    [SerializeField] private float bodyRollTurnPower = 1f;
    [SerializeField] private float smoothTime = 0.5f;

    /// <summary>
    /// TryDock searches this box, on layer 8 only, for a free dock.
    /// </summary>
    [SerializeField] BoxCollider dockBox;

    Vector3 movement = Vector3.zero;
    Vector3 turnForce = Vector3.zero;

    /// <summary>
    /// Commands of the player who rode last. Their client keeps simulating and broadcasting the
    /// vehicle after dismount, because DismountUser leaves this set.
    /// </summary>
    commands lastUser;

    [SerializeField] public Rigidbody rb;
    /// <summary>
    /// Previous local z and x angles, respectively, for the derivative terms in
    /// PassiveLocalControl.
    /// </summary>
    float lastRoll;
    float lastPitch;

    [SerializeField] float enginePower;
    /// <summary>
    /// enginePower moves toward this by Time.fixedDeltaTime per step, so going from 0 to full takes
    /// one second.
    /// </summary>
    float targetEnginePower;

    [SerializeField] float bodyRoll = 0f;
    float bodyRollVelocity = 0f;

    float animTurnTarget;
    float animTiltTarget;

    float animTurn;
    float animTilt;
    float animTurnVelocity;
    float animTiltVelocity;

    int animTurnHash;
    int animTiltHash;

    float animRevTarget;
    float animRev;
    float animRevVelocity;
    int animRevHash;

    Vector3 localVelocity;

    public bool docked = false;

    [System.NonSerialized]
    public int cargoMass;

    /// <summary>
    /// Rigidbody settings cached in Awake, because docking destroys the rigidbody and AddRB has to
    /// rebuild it.
    /// </summary>
    float mass;
    float drag;
    float angularDrag;
    Vector3 moi;
    bool gravity;

    [SerializeField] protected AudioSource engineAudio;
    [SerializeField] AudioSource impactAudio;

    [SerializeField] Transform speedDial;
    [SerializeField] Transform hpDial;
    [SerializeField] Transform shipDistanceDial;

    [SerializeField] protected bool pilotableHandsFree;

    /// <summary>
    /// True only after a local mount. It gates collision damage so that one client alone applies
    /// it.
    /// </summary>
    bool localPlayerManages;

    /// <summary>
    /// Must equal a SubVehicleDock's dockType for TryDock to use that dock.
    /// </summary>
    public int acceptsDockType;

    Vector3 p;
    /// <summary>
    /// Written each FixedUpdate, reset to 0 first, and set only when PassiveLocalControl runs.
    /// ActiveLocalControl reads them to cut the throttle.
    /// </summary>
    float y;
    float depth;

    /// <summary>
    /// Compared against squared distances to avoid a square root: 1250² = 1,562,500.
    /// </summary>
    protected float maxShipDistanceSquared = Mathf.Pow(1250f, 2);

    protected override void Awake() {
        base.Awake();
        sp.syncState += SyncState;
        // Replaces the base implementation as the initialize handler, so part initialization calls
        // this class's RegisterCallbacks.
        sp.initialize -= base.RegisterCallbacks;
        sp.initialize += RegisterCallbacks;

        mass = rb.mass;
        drag = rb.drag;
        angularDrag = rb.angularDrag;
        moi = rb.inertiaTensor;
        rb.inertiaTensor = moi;
        gravity = rb.useGravity;
        cargoMass = (int)mass;
    }

    protected override void RegisterCallbacks() {
        sp.SubscribeDisable(PartDisabled);
        sp.sm.shipDestroyedCallback += ShipDestroyed;
    }

    /// <summary>
    /// A disabled part kills and dismounts a local rider, and releases the vehicle from its dock
    /// without launch velocity.
    /// </summary>
    void PartDisabled() {
        if (userPC && userPC.isLocalPlayer) {
            userPC.hpModule.Suicide();
            DismountUser();
        }
        if (docked) {
            UndockSelf();
        }
    }

    void ShipDestroyed(shipManager sm) {
        if (userPC && userPC.isLocalPlayer) {
            DismountUser();
        }
        // The this check skips an already-destroyed object; the object is hidden at once and
        // destroyed after 5 seconds.
        if (this && this.gameObject) {
            gameObject.SetActive(false);
            Destroy(this.gameObject, 5f);
        }
    }

    /// <summary>
    /// Writes the last user's network id, if any, and then either the last received position or the
    /// dock's ship id and part number.
    /// </summary>
    void SyncState(shipPart.BuildableSyncMessage syncMessage) {
        ushort partNum = sp.partNum;
        if (lastUser) {
            syncMessage.AddEntry(sp.partNum, 37, lastUser.GetComponent<NetworkIdentity>().netId.Value);
        }
        if (!docked) {
            // Each float's four bytes are reinterpreted as a uint, so the receiver can restore the
            // exact value.
            syncMessage.AddEntry(partNum, 35, System.BitConverter.ToUInt32(System.BitConverter.GetBytes(lastPositionReceived.x), 0));
            syncMessage.AddEntry(partNum, 14, System.BitConverter.ToUInt32(System.BitConverter.GetBytes(lastPositionReceived.y), 0));
            syncMessage.AddEntry(partNum, 15, System.BitConverter.ToUInt32(System.BitConverter.GetBytes(lastPositionReceived.z), 0));
            syncMessage.AddEntry(partNum, 38, 0);
        }
        else {
            syncMessage.AddEntry(sp.partNum, 39, potentialDock.sp.sm.GetComponent<NetworkIdentity>().netId.Value);
            syncMessage.AddEntry(sp.partNum, 40, potentialDock.sp.partNum);
        }
    }

    protected override void Start()
    {
        shipManager sm = transform.root.GetComponent<shipManager>();
        // A dock already assigned before Start takes the vehicle right away.
        if (potentialDock)
            potentialDock.DockVehicle(this);

        sm.shipDestroyedCallback += CleanUp;

        animTurnHash = Animator.StringToHash("turn");
        animTiltHash = Animator.StringToHash("tilt");
        animRevHash = Animator.StringToHash("rev");

        positionMessage.ship = sm.gameObject;
        positionMessage.partNum = sp.partNum;

        CellManager.cellManager.CellShiftEventHandler += CellShift;

        maxHeight = GMData.GMDataScript.ceilingStart + 75f;

        // A rigidbody is kept only where a network client is active.
        if (!NetworkClient.active)
            RemoveRB();
    }

    public void RemoveRB() {
        if (rb) {
            // Destroy takes effect at the end of the frame; clearing rb now makes every if (rb)
            // check skip physics at once.
            Destroy(rb);
            rb = null;
        }
    }

    public void AddRB() {
        if (sp.sm.isClient) {
            // Because of that deferred Destroy, the old component can still be found. In that case
            // it is kept and logged instead of adding a second one.
            rb = GetComponent<Rigidbody>();
            if (rb) {
                Debug.Log("ERROR: already has RB");
                return;
            }
            rb = gameObject.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.drag = drag;
            rb.angularDrag = angularDrag;
            rb.inertiaTensor = moi;
            // Gravity is on only for the local rider's copy; other copies get their vertical
            // motion from SeekNetPos forces.
            rb.useGravity = userPC && userPC.isLocalPlayer && gravity;
        }
    }

    public void SyncLastUser(commands cmds) {
        lastUser = cmds;
    }

    public override void MountLocalPlayer() {
        base.MountLocalPlayer();
        lastUser = userPC.cmds;

        localPlayerManages = true;

        // Mounting undocks with launch velocity, UndockVehicle's default.
        if (potentialDock)
            potentialDock.UndockVehicle(this);

        engineAudio.Play();

        enginePower = 0f;

        // Idle levels, the same as the formula in ActiveLocalControl gives at enginePower 0:
        // volume 0.375, pitch 0.35 here and 0.5 for a local mount.
        engineAudio.volume = Mathf.Clamp01(.75f) * .5f;
        engineAudio.pitch = Mathf.Clamp01(1f) * .5f;

        rb.useGravity = userPC && userPC.isLocalPlayer && gravity;

        CrosshairManager.crosshair.SetToolTip("E: Dismount\nWASD+Shift/Space: Steer\nCtrl: Release Controls", 5f, false);
    }

    public override void MountRemotePlayer(playercontrol pc) {
        base.MountRemotePlayer(pc);
        lastUser = pc.cmds;

        localPlayerManages = false;

        if (potentialDock)
            potentialDock.UndockVehicle(this);

        engineAudio.Play();

        engineAudio.volume = Mathf.Clamp01(.75f) * .5f;
        engineAudio.pitch = Mathf.Clamp01(.7f) * .5f;

        // Sets the network targets to the current pose, so SeekNetPos starts with zero error and
        // the first received update measures its travel from here.
        netPosition = lastPositionReceived = positionMessage.position = transform.position;
        netRotation = lastRotationReceived = positionMessage.rotation = transform.rotation;

        if (rb)
            rb.useGravity = userPC && userPC.isLocalPlayer && gravity;
    }

    public override void DismountUser() {
        if (userPC && userPC.isLocalPlayer) {
            // Runs before base.DismountUser because TryDock sends its command through userPC.cmds.
            TryDock();
        }

        base.DismountUser();

        engineAudio.Stop();
    }

    void TryDock() {
        // Builds the box from the collider's world centre, its size scaled by lossyScale, and its
        // rotation.
        foreach (Collider c in Physics.OverlapBox(dockBox.transform.position + dockBox.transform.rotation * dockBox.center, Vector3.Scale(dockBox.size, dockBox.transform.lossyScale), dockBox.transform.rotation, (1 << 8))) {
            SubVehicleDock d = c.GetComponent<SubVehicleDock>();
            if (d && !d.dockedVehicle && d.dockType == acceptsDockType) {
                // The first free dock of the accepted type wins. DockVehicle sets potentialDock,
                // which the command on the next line reads.
                d.DockVehicle(this);

                userPC.cmds.CmdDockSubVehicle(potentialDock.sp.sm.gameObject, potentialDock.sp.partNum, sp.sm.gameObject, sp.partNum);
                break;
            }
        }
    }

    public void UndockSelf() {
        if (potentialDock)
            potentialDock.UndockVehicle(this, false);
    }

    public void DockEffects() {
        // Clearing turnForce also sets Update's lean target to zero.
        bodyRollingTransform.localRotation = Quaternion.identity;
        bodyRoll = 0f;

        turnForce = Vector3.zero;
    }

    protected virtual void PassiveLocalControl() {
        float myRoll = transform.localEulerAngles.x;
        // Maps 0–360 onto −180–180, so 350 becomes −10, and the clamp then limits it to −5.
        if (myRoll > 180f) myRoll -= 360f;
        // Torque about the right axis from the x angle. At −5 with a static angle, the torque is
        // −5 × −0.5 = 2.5, minus 20 times the change since last step.
        rb.AddTorque(transform.right * (Mathf.Clamp(myRoll, -5f, 5f) * pitchCorrectionKP - pitchCorrecitonKD * (myRoll - lastPitch)));
        lastPitch = myRoll;

        float myPitch = transform.localEulerAngles.z;
        if (myPitch > 180f) myPitch -= 360f;

        // Roll correction is at full strength while |x angle| ≤ 50 and fades to zero at 60; for
        // example, 55 gives 0.5.
        float rollFactor = Mathf.Clamp01((60f - Mathf.Abs(myRoll)) / 10f);

        rb.AddTorque(transform.forward * (rollFactor * (Mathf.Clamp(myPitch, -5f, 5f) * rollCorrectionKP - rollCorrecitonKD * (myPitch - lastRoll))));
        lastRoll = myPitch;

        y = p.y;
        if (y > maxHeight) {
            rb.AddForce(Vector3.down * descentForce);
        }

        depth = GMData.GMDataScript.GetDepthBelowSeaLevel(p);
        // Below 0.25 units under sea level, a constant upward force pushes the vehicle back up.
        if (depth > .25f) {
            rb.AddForce(Vector3.up * buoyantForce);
        }
    }

    protected virtual void ActiveLocalControl() {
        localVelocity = transform.InverseTransformDirection(rb.velocity);

        // Input is read only with the cursor hidden, chat closed, and hands-free either off or
        // allowed. Otherwise movement, turnForce and the targets keep their previous values.
        if (!Cursor.visible && !ChatManager.chatManager.chatting && (!handsFreeEnabled || pilotableHandsFree)) {
            movement = Vector3.zero;
            turnForce = Vector3.zero;
            targetEnginePower = 0f;

            animTurnTarget = 0f;
            animTiltTarget = 0f;
            animRevTarget = 0f;

            float input;
            input = UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveForward);
            if (input > 0f) {
                movement.z += forwardSpeed;
                animRevTarget = 1f;
                targetEnginePower = 1f;
            }
            else if (input < 0f) {
                movement.z -= reverseSpeed;
                animRevTarget = -1f;
                targetEnginePower = 1f;
            }

            input = UniversalInput.currentInput.GetAxisRaw(UniversalControl.ladderAscDesc);
            if (input > 0f) {
                // Ascending gives negative pitch torque plus a straight world-up force; descending
                // gives the opposite.
                turnForce.x -= pitchSpeed;
                animTiltTarget = 1f;
                rb.AddForce(Vector3.up * verticalSpeed);
            }
            else if (input < 0f) {
                turnForce.x += pitchSpeed;
                animTiltTarget = -1f;
                rb.AddForce(Vector3.down * verticalSpeed);
            }

            input = UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveHorizontal);
            if (input > 0f) {
                turnForce.y += turnSpeed;
                animTurnTarget = 1f;
            }
            else if (input < 0f) {
                turnForce.y -= turnSpeed;
                animTurnTarget = -1f;
            }
            // Example: turnSpeed 40, bonus 0.25, 4 units/s forward gives 40 × 2 = 80.
            turnForce *= 1f + turnSpeedVelocityBonus * Mathf.Abs(localVelocity.z);
        }

        // The throttle is cut above the ceiling or when submerged; thrust eases off through the
        // MoveTowards below.
        if (y > maxHeight) {
            targetEnginePower = 0f;
        }
        if (depth > .25f) {
            targetEnginePower = 0f;
        }

        enginePower = Mathf.MoveTowards(enginePower, targetEnginePower, Time.fixedDeltaTime);

        rb.AddRelativeTorque(turnForce);
        rb.AddRelativeForce(movement * Mathf.Clamp01(enginePower));

        // Volume runs from 0.375 to 0.5 and pitch from 0.35 to 0.5 as enginePower goes from 0 to
        // 1.
        engineAudio.volume = Mathf.Clamp01(enginePower + .75f) * .5f;
        engineAudio.pitch = Mathf.Clamp01(enginePower * .3f + .7f) * .5f;
    }

    protected virtual void ActiveRemoteControl() {
        // Engine power on non-piloting copies is estimated from forward speed: 5 units/s or more
        // sounds full, and reversing sounds idle.
        float correctPower = transform.InverseTransformDirection(rb.velocity).z;
        correctPower = Mathf.Clamp01(correctPower / 5f);

        engineAudio.volume = Mathf.Clamp01(correctPower + .75f) * .5f;
        engineAudio.pitch = Mathf.Clamp01(correctPower * .3f + .7f) * .5f;
    }

    void FixedUpdate() {
        if (docked) return;
        p = transform.position;

        // Collisions decay by one per physics step, so the limit in OnCollisionEnter counts only
        // recent hits.
        recentCollisions = Mathf.Max(recentCollisions - 1, 0);

        y = 0f;
        depth = 0f;

        if (lastUser && lastUser.isLocalPlayer) {
            PassiveLocalControl();
            if ((p - sp.sm.transform.position).sqrMagnitude > maxShipDistanceSquared) {
                // The last rider's client kills the part locally when it strays too far. A
                // never-ridden vehicle is instead damaged by the server, at five times its max HP.
                damageManager.instantKillPart(sp);
                damageManager.ClientDamage(transform, sp.props.maxHp * 5, 0, true);
            }
        }
        else if (!lastUser && NetworkServer.active) {
            if ((p - sp.sm.transform.position).sqrMagnitude > maxShipDistanceSquared) {
                commands.cmds.DamagePart(sp, sp.props.maxHp * 5);
            }
        }

        if (userPC && userPC.isLocalPlayer) {
            ActiveLocalControl();
        }
        else if (rb) {
            ActiveRemoteControl();
        }

        if (lastUser && lastUser.isLocalPlayer) {
            // Cell features act on the rigidbody only on the simulating client; others get them
            // through the synced pose.
            CellData cell = CellManager.cellManager.GetCellDataSafe(CellManager.cellManager.GetCellOfPosition(p));
            if (cell) {
                foreach (CellFeature cf in cell.cellFeatures) {
                    cf.ApplyPhysicsEffect(rb);
                }
            }
        }
        else if (lastUser) {
            // Copies simulated elsewhere are steered toward the last received pose; vehicles never
            // ridden just have their gravity setting restored.
            SeekNetPos();
            SeekNetRot();
        }
        else if (rb && rb.useGravity != gravity) {
            rb.useGravity = gravity;
        }
    }

    protected override void Update()
    {
        // Visual lean follows turn torque. For example, 40 × 1 is clamped to maxBodyRoll 20
        // degrees and reached smoothly over about smoothTime.
        bodyRoll = Mathf.SmoothDamp(bodyRoll, Mathf.Clamp(turnForce.y * bodyRollTurnPower, -maxBodyRoll, maxBodyRoll), ref bodyRollVelocity, smoothTime);
        bodyRollingTransform.localEulerAngles = new Vector3(0f, 0f, bodyRoll);

        animTurn = Mathf.SmoothDamp(animTurn, animTurnTarget, ref animTurnVelocity, .5f);
        animTilt = Mathf.SmoothDamp(animTilt, animTiltTarget, ref animTiltVelocity, .5f);
        animRev = Mathf.SmoothDamp(animRev, animRevTarget, ref animRevVelocity, .3f);

        animator.SetFloat(animTurnHash, animTurn);
        animator.SetFloat(animTiltHash, animTilt);
        animator.SetFloat(animRevHash, animRev);

        base.Update();

        if (lastUser && lastUser.isLocalPlayer && !docked) {
            networkUpdateTimer += Time.deltaTime;
            // Sends at most once per frame, and only after more than 0.05 s has passed, so about
            // 20 times a second at most.
            if (networkUpdateTimer > networkUpdateInterval) {
                networkUpdateTimer = 0f;

                positionMessage.position = transform.position;
                // The leaning child's rotation is sent, so remote copies receive the lean baked
                // into their target.
                positionMessage.rotation = bodyRollingTransform.rotation;
                positionMessage.speed = rb.velocity.magnitude;

                lastUser.CmdSendSubVehiclePosition(positionMessage);
            }
        }

        if (!docked) {
            ManageDials();
        }
    }

    public override void EnableHandsFree()
    {
        base.EnableHandsFree();
        animator.SetBool("HandsFree", true);
    }
    public override void DisableHandsFree(bool dismounting = false)
    {
        base.DisableHandsFree(dismounting);
        animator.SetBool("HandsFree", false);
    }

    void ManageDials() {
        // The speed dial turns 7 degrees per unit of forward or backward speed. The HP dial
        // reaches 330 degrees at 0 HP.
        speedDial.localEulerAngles = new Vector3(0f, 0f, Mathf.Abs(localVelocity.z) * 7f);
        hpDial.localEulerAngles = new Vector3(0f, 0f, (1f - sp.hpPercent()) * 330f);
        // Proportional to squared distance, so the dial reads 330 at the 1250-unit limit and 82.5
        // at half that distance.
        shipDistanceDial.localEulerAngles = new Vector3(0f, 0f, (transform.position - sp.sm.transform.position).sqrMagnitude / maxShipDistanceSquared * 330f);
    }

    //multiplayer

    [System.Serializable]
    public class SubVehiclePositionMessage
    {
        public GameObject ship;
        public ushort partNum;
        public Vector3 position;
        public Quaternion rotation;
        public float speed;
    }

    /// <summary>
    /// Reused for every send; Start sets its ship and part number once.
    /// </summary>
    SubVehiclePositionMessage positionMessage = new SubVehiclePositionMessage();

    float networkUpdateInterval = 0.05f;
    float networkUpdateTimer = 0f;

    Vector3 lastPositionReceived;
    Vector3 netPosition;
    Vector3 netVelocity;
    Vector3 lastE;

    Quaternion lastRotationReceived;
    Quaternion netRotation;
    Vector3 netRotVelocity;
    Vector3 lastAngleE;

    /// <summary>
    /// PD gains for SeekNetPos (kp, kd) and SeekNetRot (kpr, kdr); maxAngle limits each rotation
    /// error component, in degrees.
    /// </summary>
    [SerializeField] float kp = 100f;
    [SerializeField] float kd = 100f;
    [SerializeField] float maxAngle = 1f;
    [SerializeField] float kpr = 100f;
    [SerializeField] float kdr = 100f;

    public SubVehicleDock potentialDock;

    int recentCollisions;

    [SerializeField] float collisionDamageVelocityThreshold = 3f;

    public void ReceivePositionUpdate(SubVehiclePositionMessage svpm) {
        // Velocity is the direction moved since the previous message times the reported speed. For
        // example, moving from (0,0,0) to (3,0,4) at speed 10 gives (6,0,8).
        Vector3 delta = svpm.position - lastPositionReceived;
        netVelocity = delta.normalized * svpm.speed;
        Quaternion q = svpm.rotation * Quaternion.Inverse(lastRotationReceived);
        netRotVelocity = q.eulerAngles;

        netPosition = lastPositionReceived = svpm.position;
        netRotation = lastRotationReceived = svpm.rotation;
    }

    void SeekNetPos() {
        // Extrapolates the target between messages.
        netPosition += netVelocity * Time.fixedDeltaTime;
        Vector3 e = netPosition - transform.position;
        // An error over 10 units snaps position and rotation and stops the body instead of pulling
        // it; smaller errors are capped at 5 before the PD force.
        if (e.magnitude > 10f) {
            transform.position = netPosition;
            e = Vector3.zero;

            transform.rotation = netRotation;
            if (rb)
                rb.velocity = Vector3.zero;
        }
        e = Vector3.ClampMagnitude(e, 5f);
        if (rb)
            rb.AddForce(e * kp - kd * (lastE - e), ForceMode.Acceleration);
        lastE = e;
    }

    void SeekNetRot() {
        Quaternion q = netRotation * Quaternion.Inverse(transform.rotation);
        Vector3 v = q.eulerAngles;
        // Maps each Euler component into −180–180 before clamping to ±maxAngle, so small errors
        // never read as nearly 360.
        if (v.x > 180f) v.x -= 360f;
        if (v.y > 180f) v.y -= 360f;
        if (v.z > 180f) v.z -= 360f;
        v.x = Mathf.Clamp(v.x, -maxAngle, maxAngle);
        v.y = Mathf.Clamp(v.y, -maxAngle, maxAngle);
        v.z = Mathf.Clamp(v.z, -maxAngle, maxAngle);
        // kpr is applied after conversion to radians, while kdr acts on the error difference in
        // degrees.
        Vector3 torque = v * kpr * Mathf.Deg2Rad;
        if (rb)
            rb.AddTorque(torque - kdr * (lastAngleE - v), ForceMode.Acceleration);
        lastAngleE = v;
    }

    /// <summary>
    /// Works like SeekNetRot, but with a caller-given gain and no derivative term.
    /// </summary>
    void RotateTowardsQuaternion(Quaternion q, float power) {
        Quaternion a = q * Quaternion.Inverse(transform.rotation);
        Vector3 v = a.eulerAngles;
        if (v.x > 180f) v.x -= 360f;
        if (v.y > 180f) v.y -= 360f;
        if (v.z > 180f) v.z -= 360f;
        v.x = Mathf.Clamp(v.x, -maxAngle, maxAngle);
        v.y = Mathf.Clamp(v.y, -maxAngle, maxAngle);
        v.z = Mathf.Clamp(v.z, -maxAngle, maxAngle);
        Vector3 torque = v * power * Mathf.Deg2Rad;
        if (rb)
            rb.AddTorque(torque);
    }

    void CellShift(Vector3 shift) {
        // Shifts the stored network positions by the same vector, keeping them in the same frame
        // as transform positions after a cell shift.
        netPosition += shift;
        lastPositionReceived += shift;
    }

    public override void GetNote()
    {
        if (userPC && userPC.isLocalPlayer) {
            activatable.activateText = string.Empty;
        }
        else if (userPC) {
            activatable.activateText = "Busy";
        }
        else {
            activatable.activateText = "E: Mount Dragoon";
        }
    }

    private void CleanUp(shipManager sm) {
        DismountUser();
    }

    /// <summary>
    /// Unity calls Reset in the editor to fill in references from components on the same object.
    /// </summary>
    private void Reset() {
        sp = GetComponent<shipPart>();
        rb = GetComponent<Rigidbody>();
    }

    private void OnCollisionEnter(Collision collision) {
        if (!localPlayerManages || docked) return;

        // A null rigidbody makes this lifted comparison false, so static colliders still count;
        // only rigidbodies under mass 1 are ignored.
        if (collision.rigidbody?.mass < 1f) return;

        ++recentCollisions;
        // More than 10 undecayed hits, about 10 physics steps' worth, kill the part at once.
        if (recentCollisions > 10) {
            damageManager.instantKillPart(sp);
            damageManager.ClientDamage(transform, sp.props.maxHp * 5, 0, true);
            return;
        }

        float i = collision.relativeVelocity.magnitude;
        if (i > collisionDamageVelocityThreshold) {
            if (!impactAudio.isPlaying)
                impactAudio.Play();
            // Damage is 7 per unit of speed over a fixed 3, regardless of the threshold field. For
            // example, a 5 units/s impact does 14 damage.
            i -= 3f;
            int d = (int)(7f * i);
            // Damage above the remaining HP kills the part outright instead of applying it.
            if (d > sp.hp) {
                damageManager.instantKillPart(sp);
                damageManager.ClientDamage(transform, sp.props.maxHp * 5, 0, true);
                return;
            }
            damageManager.ClientDamage(transform, d, 0, true);
        }
    }

    /// <summary>
    /// The rider's client has authority while someone rides; otherwise the ship's authority holder
    /// does.
    /// </summary>
    public bool GetPlayerHasAuthority() {
        if (userPC)
            return userPC.isLocalPlayer;
        return sp.sm.HasAuthority();
    }
}
