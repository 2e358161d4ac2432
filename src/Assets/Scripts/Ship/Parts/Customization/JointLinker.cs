/*
 * Links two ships through paired trigger points with one shared ConfigurableJoint, and later
 * breaks that link. A contact on the authoritative side sends a networked link request, and
 * CreateLink builds the joint on the lead side before handing it to the partner through
 * LinkWithJoint. FixedUpdate then eases the lead side's anchors into place and breaks the link
 * when force or torque stays too high. Disconnect runs on both partners and destroys the shared
 * joint.
 */
using UnityEngine;

public class JointLinker : MonoBehaviour
{
    public shipPart sp;
    public ConfigurableJoint joint;
    JointLinker neighboringJoint;
    [SerializeField] Collider triggerCollider;
    public bool connected;
    [SerializeField]
    bool alphaJoint;
    bool leadJoint;
    public Vector3 jointCenter;

    readonly string jointTag = "joint";
    [SerializeField]
    float ejectionForce = 1000;
    bool ejectStarted = false;
    /// <summary>
    /// Seconds left during which OnTriggerEnter ignores contacts; EjectionEffects sets it to 3 on
    /// both sides of a broken link.
    /// </summary>
    float ignoreConnectionTimer = 0;

    float breakForce = 750000, breakTorque = 3000000;

    /// <summary>
    /// Lead-side anchor pairs: the start values are the contact midpoint in each ship's space, the
    /// true values each point's localPosition.
    /// </summary>
    Vector3 trueAnchor;
    Vector3 startAnchor;
    Vector3 trueConnectedAnchor;
    Vector3 startConnectedAnchor;
    float timeConnected = 0;
    float breakTimer = 0;

    private void Start()
    {
        // Disabling the part or destroying the ship breaks any link.
        sp.SubscribeDisable(DisablePart);
        sp.syncState += SyncState;
        sp.sm.shipDestroyedCallback += (sm) =>
        {
            Disconnect();
        };
    }

    private void FixedUpdate()
    {
        if (ejectStarted)
        {
            ejectStarted = false;
            Eject();
            return;
        }

        if (ignoreConnectionTimer > 0)
        {
            ignoreConnectionTimer -= Time.fixedDeltaTime;
        }

        // timeConnected rises by half a step per step, so the anchors reach their true values
        // after about 2 s, e.g. 100 steps of 0.02 s.
        if (connected && leadJoint && timeConnected < 1)
        {
            timeConnected += Time.fixedDeltaTime / 2;
            joint.anchor = Vector3.Lerp(startAnchor, trueAnchor, timeConnected);
            joint.connectedAnchor = Vector3.Lerp(startConnectedAnchor, trueConnectedAnchor, timeConnected);
        }

        if (connected && sp.sm.HasAuthority() && leadJoint)
        {
            // Overloaded time adds in full and calm time drains at half rate, so 0.06 s over then
            // 0.04 s under leaves 0.04; passing 0.1 s breaks the link.
            if (joint.currentForce.magnitude > breakForce || joint.currentTorque.magnitude > breakTorque)
            {
                breakTimer += Time.fixedDeltaTime;
            }
            else
            {
                breakTimer = Mathf.Max(breakTimer - Time.fixedDeltaTime / 2, 0);
            }
            if (breakTimer > 0.1f)
            {
                breakTimer = 0;
                Eject();
                playercontrol.localPC.cmds.CmdEjectJoint(sp.sm.gameObject, sp.partNum);
            }
        }
    }

    void SyncState(shipPart.BuildableSyncMessage msg)
    {
        if (connected)
        {
            if (leadJoint)
            {
                msg.cmds.RpcLinkJoints(sp.sm.gameObject, sp.partNum, neighboringJoint.sp.sm.gameObject, neighboringJoint.sp.partNum);
            }
            msg.cmds.RpcSyncSlave(sp.sm.gameObject, sp.sm.master?.gameObject, sp.sm.slaveDepth);
        }
    }

    void DisablePart()
    {
        Disconnect();
    }

    /// <summary>
    /// Follower side of CreateLink: it shares the lead's joint and clears leadJoint, so FixedUpdate
    /// here neither moves anchors nor checks breaking.
    /// </summary>
    public void LinkWithJoint(JointLinker jl)
    {
        neighboringJoint = jl;
        joint = jl.joint;
        sp.sm.AddJoint(neighboringJoint.sp.sm, this);
        leadJoint = false;
        OnConnect();
    }

    void OnConnect()
    {
        connected = true;
        //GM
        if (alphaJoint && !neighboringJoint.alphaJoint)
        {
            // When an alpha point meets a non-alpha one, the non-alpha partner's ship calls
            // Enslave with this ship; Disconnect reverses it from that side with FreeSlave.
            neighboringJoint.sp.sm.Enslave(sp.sm);
        }
        triggerCollider.enabled = false;


        if (sp.sm.qualityLevel < 1 && !sp.sm.jointConnectSound.isPlaying)
        {
            sp.sm.jointConnectSound.Play();
            sp.sm.jointConnectSound.transform.localPosition = transform.localPosition;
        }
    }

    public void StartEject()
    {
        ejectStarted = true;
    }

    public void EjectionEffects()
    {
        Vector3 force = transform.up;
        force *= ejectionForce;
        sp.sm.rb.AddForce(force);

        if (sp.sm.qualityLevel < 1 && !sp.sm.jointDisconnectSound.isPlaying)
        {
            sp.sm.jointDisconnectSound.Play();
            sp.sm.jointDisconnectSound.transform.localPosition = transform.localPosition;
        }

        ignoreConnectionTimer = 3;
    }

    public void Eject()
    {
        if (!connected)
        {
            return;
        }
        EjectionEffects();
        neighboringJoint.EjectionEffects();
        Disconnect();


    }

    void Disconnect()
    {
        if (!connected) {
            return;
        }
        // connected is cleared before the partner's Disconnect runs, so its call back to this side
        // stops at the guard instead of recursing.
        connected = false;
        triggerCollider.enabled = true;
        //GM
        if (!alphaJoint && neighboringJoint.alphaJoint)
        {
            sp.sm.FreeSlave(neighboringJoint.sp.sm);
        }
        sp.sm.RemoveJoint(neighboringJoint.sp.sm, this);
        neighboringJoint.Disconnect();

        Destroy(joint);

        neighboringJoint = null;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (connected)
        {
            return;
        }
        if (!sp.sm.HasAuthority())
        {
            return;
        }
        if (ignoreConnectionTimer > 0)
        {
            return;
        }
        if (other.CompareTag(jointTag))//v hard connections
        {
            //still have to establish these as gameObjects, otherwise they connect to their own joint
            JointLinker otherJL = other.GetComponent<JointLinker>();
            // Both ships must accept joints and report IsDone, and the other point must be free;
            // the link itself comes from the networked command.
            if (otherJL.connected || !sp.sm.acceptJoints || !otherJL.sp.sm.acceptJoints || !sp.sm.IsDone() || !otherJL.sp.sm.IsDone())
            {
                return;
            }
            playercontrol.localPC.cmds.CmdLinkJoints(sp.sm.gameObject, sp.partNum, otherJL.sp.sm.gameObject, otherJL.sp.partNum);
        }
    }

    public bool CreateLink(JointLinker neighboringJoint)
    {
        if (!sp.sm.AddJoint(neighboringJoint.sp.sm, this))
        {
            return false;
        }
        this.neighboringJoint = neighboringJoint;
        connected = true;

        leadJoint = true;
        // This becomes the lead side: the joint sits on this object's root, with linear motion
        // locked on all three axes and collision between the two bodies kept.
        joint = transform.root.gameObject.AddComponent<ConfigurableJoint>();
        joint.autoConfigureConnectedAnchor = false;
        joint.xMotion = ConfigurableJointMotion.Locked;
        joint.yMotion = ConfigurableJointMotion.Locked;
        joint.zMotion = ConfigurableJointMotion.Locked;

        joint.enableCollision = true;


        joint.connectedBody = neighboringJoint.sp.sm.rb;

        trueAnchor = transform.localPosition;

        // Both anchors start at the world midpoint of the two points, so the joint begins with no
        // offset; FixedUpdate then slides them to each point's local position.
        Vector3 midpoint = (transform.position + neighboringJoint.transform.position) / 2;
        startAnchor = joint.anchor = sp.sm.transform.InverseTransformPoint(midpoint);
        startConnectedAnchor = joint.connectedAnchor = neighboringJoint.sp.sm.transform.InverseTransformPoint(midpoint);
        timeConnected = 0;
        trueConnectedAnchor = neighboringJoint.transform.localPosition;

        //GM
        OnConnect();

        neighboringJoint.LinkWithJoint(this);

        return true;
    }
}
