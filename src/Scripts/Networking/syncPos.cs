/*
 * Keeps a networked rigidbody's pose in step across peers. The peer that drives the object (the
 * authority client, or the server when no client owns it) reads position, rotation and both
 * velocities each physics tick and sends them about every 0.1 s. A client sends through a server
 * command that relays to all clients, and a host sends straight by client RPC. Every other peer
 * stores the received state, dead-reckons it forward, and pushes its rigidbody toward it with
 * proportional-derivative velocity changes, snapping outright if it stays far off. Messages carry
 * short cell coordinates, so peers in different cells can convert positions by 1024-unit offsets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class syncPos : NetworkBehaviour {
    /// <summary>
    /// Multiplies the 0.05 s base send interval; at 2, state goes out once timeStep passes 0.1 s.
    /// </summary>
    float sendRateScale = 2;
    /// <summary>
    /// One message object reused for every send, filled in place before each command or RPC.
    /// </summary>
    ShipPosition positionDummy = new ShipPosition();
    /// <summary>
    /// Target state: on the sender it mirrors the rigidbody each tick, and elsewhere it holds the
    /// last received state, advanced every tick by its velocities.
    /// </summary>
    public Quaternion netRotation;
    public Vector3 netRotVelocity;
    public Vector3 netPosition;
    public Vector3 netVelocity;
/// <summary>
/// Position PD gains: kp scales the clamped position error, and kd scales its change since the
/// previous tick; both are applied as a velocity change.
/// </summary>
public float kp = 0.1f;
public float kd = 0.1f;
    /// <summary>
    /// Same roles as kp and kd, for the rotation error in seekNetRot.
    /// </summary>
    public float kpr = 0.1f;
    public float kdr = 0.5f;
    /// <summary>
    /// Number of counted ticks the object may sit beyond maxError before CheckForBigSnap teleports
    /// it.
    /// </summary>
    private readonly int ticksUntilSnap = 25;
    /// <summary>
    /// Compared with a squared distance, so 100 means a 10-unit gap.
    /// </summary>
    private float maxError = 100;

    /// <summary>
    /// This peer's cell coordinates, stamped on outgoing messages and compared with incoming ones.
    /// </summary>
    short x, y;

    private double messageTime;
    private float timeStep;
    public int unDecryptedTime;
    Rigidbody rb;
    [SerializeField] shipManager sm;
    NetworkIdentity nID;
    bool cellMode;
    public bool kinematicSync;
    private void Awake() {
        rb = gameObject.GetComponent<Rigidbody>();
        nID = GetComponent<NetworkIdentity>();
        netPosition = transform.position;
        netRotation = transform.rotation;
        // Cell tracking runs only when a CellManager exists; otherwise x and y stay 0.
        cellMode = CellManager.cellManager!=null;
        if(cellMode) {
            var cmInstance = CellManager.cellManager;
            // Added here and removed in OnDestroy, so the manager keeps no handler for a destroyed
            // object.
            cmInstance.CellShiftEventHandler += CellShift;

            var currentCell = cmInstance.currentCell;
            x = (short)(currentCell.x);
            y = (short)(currentCell.y);
        }
    }
    void OnDestroy() {
        if(CellManager.cellManager)
            CellManager.cellManager.CellShiftEventHandler -= CellShift;
        sm = null;
        nID = null;
    }

    /// <summary>
    /// Called when the world is shifted by v; moves the target by the same amount and records the
    /// new cell for later messages.
    /// </summary>
    void CellShift(Vector3 v){
        netPosition += v;
            Vector2Int currentCell = CellManager.cellManager.currentCell;
            x = (short)(currentCell.x);
            y = (short)(currentCell.y);
    }

    /// <summary>
    /// Above zero, it counts ticks spent far from the target; CheckForBigSnap steps it toward zero
    /// on close ticks, and SnapToPosition sets it negative to delay a snap.
    /// </summary>
    int ticksOutOfPosition;
    [SerializeField] float velocitySeekGain;
    [SerializeField] float angVelocitySeekGain;
    Vector3 bonusAngularVelocity;
    [SerializeField] Vector3 positionError;
    [SerializeField] float maxAngle;
    /// <summary>
    /// Given netRotation each tick; its localEulerAngles are read as the rotation error.
    /// </summary>
    [SerializeField] Transform idealRot;
    /// <summary>
    /// Previous tick's errors, used for the derivative terms; cleared whenever this peer is the
    /// sender.
    /// </summary>
    Vector3 lastAngleE = Vector3.zero;
    Vector3 lastE = Vector3.zero;

    /// <summary>
    /// Runs on the server: relays the state to every client by RPC and also applies it to the
    /// server's own copy.
    /// </summary>
    [Command(channel = 2)]
    public void CmdShipPosition(ShipPosition newMsg)
    {
        RpcShipPosition(newMsg);
        ClientReceivePosition(newMsg);
    }

    [ClientRpc(channel = 2)]
    public void RpcShipPosition(ShipPosition newMsg) {
        ClientReceivePosition(newMsg);
    }

    public override void OnStartAuthority() {
        base.OnStartAuthority();
        // Sends the current state at once when authority is gained, instead of waiting for the
        // send interval.
        ForceSendPosition();
    }

    /// <summary>
    /// Performs the timed send from FixedUpdate immediately and restarts the send timer, but only
    /// when running as a client.
    /// </summary>
    void ForceSendPosition() {
        netPosition = transform.position;
        netRotation = transform.rotation;
        netVelocity = rb.velocity;
        netRotVelocity = rb.angularVelocity;

        lastE = positionError = Vector3.zero;

        if (isClient) {
            positionDummy.position = netPosition;
            positionDummy.rotation = netRotation;
            positionDummy.velocity = netVelocity;
            positionDummy.rotVelocity = netRotVelocity;

            positionDummy.x = x;
            positionDummy.y = y;
            if (isServer) {
                RpcShipPosition(positionDummy);
            }
            else {
                CmdShipPosition(positionDummy);
            }
            timeStep = 0;
        }
    }

    /// <summary>
    /// Like ForceSendPosition, but sends p as the position and takes rotation and velocities from
    /// the rigidbody.
    /// </summary>
    public void ForceSendNewPosition(Vector3 p)
    {
        netPosition = p;
        netRotation = transform.rotation;
        netVelocity = rb.velocity;
        netRotVelocity = rb.angularVelocity;

        lastE = positionError = Vector3.zero;

        if (isClient)
        {
            positionDummy.position = netPosition;
            positionDummy.rotation = netRotation;
            positionDummy.velocity = netVelocity;
            positionDummy.rotVelocity = netRotVelocity;

            positionDummy.x = x;
            positionDummy.y = y;
            if (isServer)
            {
                RpcShipPosition(positionDummy);
            }
            else
            {
                CmdShipPosition(positionDummy);
            }
            timeStep = 0;
        }

    }
    public void ClientReceivePosition(ShipPosition newMsg) {
        // The authority peer's own state is the source, so it ignores incoming updates.
        if (hasAuthority)
            return;

        netPosition = newMsg.position;

        netRotation = newMsg.rotation;
        
        // Rebases the sender's position into this peer's cell: with sender cell x 3 and local cell
        // x 2, 1024 is added to x; cell y maps to world z.
        netPosition.x += (newMsg.x - x) * 1024f;
        netPosition.z += (newMsg.y - y) * 1024f;

        netRotVelocity = newMsg.rotVelocity;
        netVelocity = newMsg.velocity;
    }

    public void SnapToPosition(Vector3 p) {
        netPosition = p;
        netVelocity = Vector3.zero;
        // Negative, so the next timed send waits about 0.2 s instead of 0.1 s.
        timeStep = -0.1f;
        if (isClient) {
            // CheckForBigSnap now needs 326 consecutive far-off ticks to force a snap.
            ticksOutOfPosition = -300;
            TemporaryHideConstraints();
            rb.position = p;
            rb.velocity = Vector3.zero;
        } else {
            transform.localPosition = p;
        }
        
    }
    void TemporaryHideConstraints() {
        // The coroutine's argument is read before the next line clears the constraints, so the old
        // set is kept.
        StartCoroutine(RestoreConstraints(rb.constraints));
        rb.constraints = RigidbodyConstraints.None;
    }
    /// <summary>
    /// Waits three physics steps, zeroing velocity after each, then puts back the saved
    /// constraints.
    /// </summary>
    IEnumerator RestoreConstraints(RigidbodyConstraints rbc) {
        yield return new WaitForFixedUpdate();
        rb.velocity = Vector3.zero;
        yield return new WaitForFixedUpdate();
        rb.velocity = Vector3.zero;
        yield return new WaitForFixedUpdate();
        rb.velocity = Vector3.zero;
        rb.constraints = rbc;
    }
    void FixedUpdate() {
        // Nothing is sent or followed until the ship manager reports done.
        if (sm.IsDone()) {
            if (hasAuthority || isServer && nID.clientAuthorityOwner == null) {
                timeStep += Time.fixedDeltaTime;

                netPosition = transform.position;
                netRotation = transform.rotation;
                netVelocity = rb.velocity;
                netRotVelocity = rb.angularVelocity;

                // The sender never corrects itself; clearing the errors keeps stale values out of
                // the derivative terms if this peer later follows.
                lastE = positionError = Vector3.zero;

                if (isClient) {
                    if (timeStep > 0.05f * sendRateScale) 
                    {
                        positionDummy.position = netPosition;
                        positionDummy.rotation = netRotation;
                        positionDummy.velocity = netVelocity;
                        positionDummy.rotVelocity = netRotVelocity;
                        positionDummy.x = x;
                        positionDummy.y = y;
                        if (isServer)
                        {
                            RpcShipPosition(positionDummy);
                        }
                        else
                        {
                            CmdShipPosition(positionDummy);
                        }
                        timeStep = 0;
                    } 
                }
                else {
                    // Dedicated server with no client: RPC only.
                    if (timeStep > 0.05f * sendRateScale) 
                    {
                        positionDummy.position = netPosition;
                        positionDummy.rotation = netRotation;
                        positionDummy.velocity = netVelocity;
                        positionDummy.rotVelocity = netRotVelocity;
                        positionDummy.x = x;
                        positionDummy.y = y;

                        RpcShipPosition(positionDummy);

                        timeStep = 0;
                    }
                }
            }
            else {
                seekNetPos();
                seekNetRot();
            }
        }
    }

    void CheckForBigSnap() {
        // Uses the unclamped distance, unlike positionError.
        if ((netPosition - transform.position).sqrMagnitude > maxError) {

            ticksOutOfPosition++;
            if (ticksOutOfPosition > ticksUntilSnap) {
                ticksOutOfPosition = 0;
                rb.velocity = netVelocity;
                transform.position = netPosition;
                transform.rotation = netRotation;
                rb.angularVelocity = netRotVelocity;
            }
        } else {
            // Steps the counter one toward zero: 10 becomes 9, -300 becomes -299, and 0 stays 0.
            ticksOutOfPosition += Mathf.Clamp(0 - ticksOutOfPosition, -1, 1);
        }
    }

    void seekNetPos() {
        if (isClient)
            netPosition += netVelocity * Time.fixedDeltaTime;

        positionError = netPosition - transform.position;
        // Clamped to 5 units, so a large gap can't yield a huge velocity change.
        positionError = Vector3.ClampMagnitude(positionError, 5);

        CheckForBigSnap();

        // Applies kp*e + kd*(e - lastE) instantly: with both gains at 0.1, e of 2 and last e of 3
        // on x give 0.2 - 0.1 = 0.1.
        rb.AddForce((positionError) * kp - kd * (lastE - positionError), ForceMode.VelocityChange);
        lastE = positionError;
    }
    void seekNetRot() {
        // Angular velocity is in radians per second, so it is converted to degrees for Euler.
        netRotation *= Quaternion.Euler(netRotVelocity * Time.fixedDeltaTime * Mathf.Rad2Deg);
        idealRot.rotation = netRotation;

        Vector3 seekNetRotError = idealRot.localEulerAngles;
        // Wraps each axis to -180..180, so 350 becomes -10 and the torque takes the short way.
        if (seekNetRotError.x > 180)
            seekNetRotError.x -= 360;
        if (seekNetRotError.y > 180)
            seekNetRotError.y -= 360;
        if (seekNetRotError.z > 180)
            seekNetRotError.z -= 360;

        seekNetRotError.x = Mathf.Clamp(seekNetRotError.x, -maxAngle, maxAngle);
        seekNetRotError.y = Mathf.Clamp(seekNetRotError.y, -maxAngle, maxAngle);
        seekNetRotError.z = Mathf.Clamp(seekNetRotError.z, -maxAngle, maxAngle);

        bonusAngularVelocity = seekNetRotError * kpr * Mathf.Deg2Rad;
        // Applied in local space as an instant angular velocity change.
        rb.AddRelativeTorque(bonusAngularVelocity - kdr * (lastAngleE-seekNetRotError), ForceMode.VelocityChange);
        lastAngleE = seekNetRotError;

    }
    /// <summary>
    /// Wire format of one state update; Serialize and Deserialize must keep the same field order.
    /// </summary>
    public class ShipPosition: MessageBase {
        public Vector3 position;
        public Vector3 velocity;
        public Quaternion rotation;
        public Vector3 rotVelocity;
        public short x, y;

        public override void Serialize(NetworkWriter writer) {
            writer.Write(position);
            writer.Write(velocity);
            writer.Write(rotation);
            writer.Write(rotVelocity);
            // Cell coordinates travel as packed uints and are cast back to short on read.
            writer.WritePackedUInt32((uint)x);
            writer.WritePackedUInt32((uint)y);
        }

        public override void Deserialize(NetworkReader reader) {
            position = reader.ReadVector3();
            velocity = reader.ReadVector3();
            rotation = reader.ReadQuaternion();
            rotVelocity = reader.ReadVector3();
            x = (short)reader.ReadPackedUInt32();
            y = (short)reader.ReadPackedUInt32();
        }
    }
}
