/*
 * Bends a two-bone chain after animation each frame so its end bone reaches target: this transform
 * is the upper joint, forearm the middle and hand the end. Start measures the segment lengths and
 * creates two helper transforms that LateUpdate reuses to build aim rotations. Each frame the
 * bones reset to rest, aim, bend by the law of cosines, optionally pose a leg and foot, then blend
 * with the incoming pose by transition.
 */
using UnityEngine;
using UnityEngine.Networking;

public class playerIK : MonoBehaviour
{
    // Core variables
    public Transform forearm;
    public Transform hand;
    public Transform target;
    public float elbowAngle;
    public float forearmOff;
    public bool fpFix;
    private Transform armIK;
    private Transform armRotation;

    // Legs!!!
    public float legAngle1;
    public float legAngle2;
    public bool legFix;
    public Vector3 footNorm;
    public float footAngle;
    public int footFlip;
    [SerializeField]
    private float footAngle2;

    // For read-only purposes
    private float upperArmLength;
    private float forearmLength;
    public float armLength;
    private Vector3 footLine;

    // For IK transitions
    private Quaternion upperStart;
    private Quaternion lowerStart;
    public float transition = 1;



    private void Awake()
    {
        // Rest rotations; LateUpdate restores them every frame so the solve always starts from the
        // same pose.
        upperStart = transform.localRotation;
        lowerStart = forearm.localRotation;
    }

    void Start()
    {
        // Create transforms for IK targeting
        GameObject anchor2 = new GameObject("Arm IK");
        armIK = anchor2.transform;
        armIK.parent = transform;
        GameObject anchor3 = new GameObject("Arm Rotation");
        armRotation = anchor3.transform;
        // Arm Rotation rides under Arm IK: copy a bone's rotation into it, re-aim Arm IK, and it
        // holds that bone's rotation turned toward the new aim.
        armRotation.parent = armIK;

        upperArmLength = Vector3.Distance(transform.position, forearm.position);
        forearmLength = Vector3.Distance(forearm.position, hand.position);
        armLength = upperArmLength + forearmLength;

        if (!NetworkClient.active)
        {
            enabled = false;
        }
    }

    public void ReassignHand(Transform h)
    {
        hand = h;
        forearmLength = Vector3.Distance(forearm.position, hand.position);
        armLength = upperArmLength + forearmLength;
    }

    void LateUpdate()
    {
        // Animated poses before IK, kept as the Slerp start.
        Quaternion pulse = transform.rotation;
        Quaternion forearmpulse = forearm.rotation;
        Quaternion handpulse = hand.rotation;

        transform.localRotation = upperStart;
        forearm.localRotation = lowerStart;

        // Port this mf v1
        // Align temporary anchors
        armIK.position = transform.position;
        if (fpFix) // FP and TP have different fixes, as the FP gun starts at a lower point
        {
            armIK.LookAt(forearm, transform.up);
        }
        else
        {
            armIK.LookAt(forearm);
        }

        armRotation.position = transform.position;
        armRotation.rotation = transform.rotation;

        armIK.LookAt(target);

        // Rotate the elbow or whatever joint so it's at a valid length
        transform.rotation = armRotation.rotation;
        float dist = Vector3.Distance(transform.position, target.position);
        // Just under full reach, so a distant target gives a nearly straight limb, not NaN.
        dist = Mathf.Min(dist, armLength - 0.00001f); // Closest it can be
        // Law of cosines at the upper joint: upper 1, forearm 1 and dist 1 give acos(0.5) = 60
        // degrees. A dist too short to form a triangle gives NaN, which skips the rest of the
        // solve and the blend.
        float angle1 = Mathf.Acos((upperArmLength * upperArmLength - forearmLength * forearmLength + dist * dist) / (2 * dist * upperArmLength)) * Mathf.Rad2Deg;
        if (!float.IsNaN(angle1))
        {
            transform.Rotate(transform.forward, angle1, Space.World);

            // Port this mf v2
            // Again!!!
            armIK.position = forearm.position;
            // Bend this bitch, yeah
            if (fpFix)
            {
                armIK.LookAt(hand, forearm.up);
            }
            else
            {
                armIK.LookAt(hand);
            }
            armRotation.position = forearm.position;
            armRotation.rotation = forearm.rotation;
            armIK.LookAt(target, transform.forward);
            armRotation.localRotation = Quaternion.Euler(new Vector3(armRotation.localRotation.x + forearmOff, 90, 0));

            forearm.rotation = armRotation.rotation;

            // rotate elbow
            transform.Rotate(target.position - transform.position, elbowAngle, Space.World); // Adjust elbow

            // LEG ONLY
            if (legFix)
            {
                transform.Rotate(transform.right, legAngle1, Space.World); // To make peak when unansured
                forearm.Rotate(transform.right, legAngle2, Space.World); // To keep it in front of its upper bar
                if (footNorm == Vector3.zero)
                    footNorm = Vector3.up; // Normal variable can be nothing
                // With footNorm up and offset p from foot to upper joint, distToPlane gives p.y
                // and footLine becomes (p.x, 0, p.z), the joint dropped onto the foot's plane.
                footLine = distToPlane(transform.position - hand.position, Vector3.down, footNorm) * Vector3.down + transform.position - hand.position;
                hand.LookAt(hand.position - footLine, footNorm);
                hand.transform.Rotate(90 * footFlip, 0, 0);
                hand.transform.Rotate(0, 0, footAngle2);
                hand.transform.Rotate(0, footAngle, 0);
            }
            transition = Mathf.Clamp01(transition);
            float ilerp = transition;

            // A transition of 0 keeps the animated pose, and 1 keeps the full IK pose.
            transform.rotation = Quaternion.Slerp(pulse, transform.rotation, ilerp);
            forearm.rotation = Quaternion.Slerp(forearmpulse, forearm.rotation, ilerp);
            hand.rotation = Quaternion.Slerp(handpulse, hand.rotation, ilerp);
        }

        
    }


    /// <summary>
    /// Solves dot(pointOnLine + t*line, normal) = 0 for t, the step along line that reaches the
    /// plane through the origin.
    /// </summary>
    float distToPlane(Vector3 pointOnLine, Vector3 line, Vector3 normal)
    {
        return Vector3.Dot(-pointOnLine, normal) / Vector3.Dot(line, normal);
    }
}
