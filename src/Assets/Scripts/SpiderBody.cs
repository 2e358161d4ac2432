/*
 * Balances a legged body on a rigidbody. Each FixedUpdate cancels gravity per grounded leg and
 * pushes along each foot's normal with that leg's gain output, then nudges the body by the legs'
 * averaged bodyDelta. It scales movement from player input or a PD autopilot by a traction factor,
 * and handles queued jumps. With autoAim it computes PD yaw, pitch and roll errors toward
 * autopilotLookTarget and rollVector, applying the torques only when tiltToMatchLook is set.
 * Shutdown, Activate and ActivateLegs toggle the body and legs together.
 */
using System;
using UnityEngine;

public class SpiderBody : MonoBehaviour
{
    [SerializeField]
    public SpiderLeg[] legs;

    [SerializeField]
    private float targetHeight;

    [SerializeField]
    private float heightAdjustmentSpeed = 1f;

    [SerializeField]
    private float heightAdjustmentDamping = 1f;

    [SerializeField]
    private float movementSpeed = 1f;

    [SerializeField]
    private float spinSpeed = 1f;

    [SerializeField]
    private float ridingCoefficient = 0.5f;

    [SerializeField]
    private float jumpForce = 100f;

    [SerializeField]
    private float jumpMovementMultiplier = 1f;

    [SerializeField]
    public Rigidbody rb;

    [SerializeField]
    private bool autopilot;

    [SerializeField]
    private Transform autopilotTarget;

    [SerializeField]
    private bool autoAim;

    [SerializeField]
    public Transform autopilotLookTarget;

    private Vector3 positionError;

    private Vector3 positionErrorDelta;

    [SerializeField]
    private float positionGainP;

    [SerializeField]
    private float positionGainD;

    private float angleError;

    private float angleErrorDelta;

    [SerializeField]
    private float rotationGainP;

    [SerializeField]
    private float rotationGainD;

    private float angleVError;

    private float angleVErrorDelta;

    private float angleRError;

    private float angleRErrorDelta;

    public float inputForward;

    public float inputHorizontal;

    public float inputJump;

    public bool tiltToMatchLook;

    public bool jumpQueued;

    /// <summary>
    /// Starts high so the first jump is not blocked and leg torques apply from the first step.
    /// </summary>
    private float jumpCooldownTimer = 100f;

    private float jumpCooldown = 3f;

    [NonSerialized]
    public Vector3 rollVector;

    private int groundedLegs;

    private Vector3 newUp = Vector3.zero;

    private void Start()
    {
        // Detached so the targets don't move with the body; OnDestroy removes them for the same
        // reason.
        autopilotTarget.parent = null;
        autopilotLookTarget.parent = null;
        SpiderLeg[] array = legs;
        foreach (SpiderLeg spiderLeg in array)
        {
            spiderLeg.Retract();
        }
    }

    private void OnDestroy()
    {
        if (autopilotTarget)
        {
            UnityEngine.Object.Destroy(autopilotTarget.gameObject);
        }
        if (autopilotLookTarget)
        {
            UnityEngine.Object.Destroy(autopilotLookTarget.gameObject);
        }
    }

    public void Shutdown()
    {
        base.enabled = false;
        SpiderLeg[] array = legs;
        foreach (SpiderLeg spiderLeg in array)
        {
            spiderLeg.enabled = false;
            spiderLeg.Retract();
        }
    }

    public void Activate()
    {
        base.enabled = true;
        SpiderLeg[] array = legs;
        foreach (SpiderLeg spiderLeg in array)
        {
            spiderLeg.enabled = true;
            spiderLeg.Activate();
            spiderLeg.ResetGains();
        }
        jumpQueued = false;
    }

    /// <summary>
    /// Unlike Activate, re-enables only the legs and resets their gains; it neither enables the
    /// body nor calls each leg's Activate.
    /// </summary>
    public void ActivateLegs()
    {
        SpiderLeg[] array = legs;
        foreach (SpiderLeg spiderLeg in array)
        {
            spiderLeg.enabled = true;
            spiderLeg.ResetGains();
        }
        jumpQueued = false;
    }

    private void FixedUpdate()
    {
        float fixedDeltaTime = Time.fixedDeltaTime;
        newUp = Vector3.zero;
        int steppingLegs = 0;
        groundedLegs = 0;
        SpiderLeg[] array = legs;
        foreach (SpiderLeg spiderLeg in array)
        {
            newUp += spiderLeg.footingNormal;
            if (spiderLeg.grounded)
            {
                // Each grounded leg cancels 1/legs.Length of gravity: with 4 legs and 2 grounded,
                // half of gravity is cancelled.
                rb.AddForce(-Physics.gravity / legs.Length, ForceMode.Acceleration);
                Vector3 legForce = spiderLeg.footingNormal;
                // The leg's target height is raised by inputJump, and its result is split evenly
                // across all legs.
                legForce *= spiderLeg.ApplyGains(targetHeight + inputJump, heightAdjustmentSpeed, heightAdjustmentDamping) / (float)legs.Length;
                // Torque from leg forces is skipped while tilting to the look direction, and for
                // 0.4 s after a jump.
                if (!tiltToMatchLook & (jumpCooldownTimer > 0.4f))
                {
                    rb.AddTorque(Vector3.Cross(spiderLeg.transform.position - base.transform.position, legForce), ForceMode.VelocityChange);
                }
                rb.AddForce(legForce, ForceMode.VelocityChange);
                groundedLegs++;
            }
            if (spiderLeg.IsStepping())
            {
                steppingLegs++;
            }
        }
        // Averages normals over all legs, grounded or not; here it is used only by the gizmos.
        newUp /= legs.Length;
        Vector3 ridingDelta = Vector3.zero;
        SpiderLeg[] array2 = legs;
        foreach (SpiderLeg spiderLeg in array2)
        {
            if (spiderLeg.grounded)
            {
                // Only runs for grounded legs, so groundedLegs is at least 1 and the division is
                // safe.
                ridingDelta += spiderLeg.bodyDelta / ((float)groundedLegs);
            }
        }
        rb.AddForce(ridingDelta / Time.fixedDeltaTime * ridingCoefficient, ForceMode.Acceleration);
        // With 6 legs, 2 stepping and 4 grounded: 4/6 × (4/6 × 0.9 + 0.1) ≈ 0.667 × 0.7 ≈ 0.47.
        // With no legs grounded it still keeps 0.1 of the non-stepping share.
        float tractionFactor = (float)(legs.Length - steppingLegs) / ((float)legs.Length);
        tractionFactor *= ((float)groundedLegs / ((float)legs.Length) * 0.9f + 0.1f);
        Vector3 force = Vector3.zero;
        Vector3 localMovement = Vector3.zero;
        if (!autopilot)
        {
            localMovement.z = inputForward;
            if (tiltToMatchLook)
            {
                localMovement.x = inputHorizontal;
            }
            else
            {
                rb.AddTorque(base.transform.up * (inputHorizontal * spinSpeed), ForceMode.Acceleration);
            }
            // Normalising keeps diagonal input from going faster than straight input.
            localMovement.Normalize();
            localMovement *= movementSpeed * fixedDeltaTime;
        }
        else
        {
            Vector3 targetOffset = autopilotTarget.position - base.transform.position;
            // The D term uses the change in offset since the last step, not divided by time; the
            // result is flattened onto the body's plane and capped at movementSpeed.
            positionErrorDelta = targetOffset - positionError;
            positionError = targetOffset;
            targetOffset = Vector3.ProjectOnPlane(targetOffset, base.transform.up);
            targetOffset = Vector3.ClampMagnitude(targetOffset * positionGainP + positionErrorDelta * positionGainD, movementSpeed);
            // Converted to local space and scaled by the step time to match the manual-input path.
            localMovement = base.transform.InverseTransformDirection(targetOffset) * fixedDeltaTime;
        }
        ManageJump(localMovement);
        if (autoAim)
        {
            float torqueFactor = tractionFactor;
            if (tiltToMatchLook)
            {
                // Keeps at least 0.1 of the aiming torque so the body can still aim while
                // airborne.
                torqueFactor = Mathf.Max(tractionFactor, 0.1f);
            }
            Vector3 aimDirection = autopilotLookTarget.position - base.transform.position;
            aimDirection = Vector3.ProjectOnPlane(aimDirection, base.transform.up).normalized;
            float angle = Vector3.SignedAngle(base.transform.forward, aimDirection, base.transform.up);
            angle = Mathf.Clamp(angle, -30f, 30f);
            // The delta is the previous error minus the new one, and the angle is clamped to ±30°
            // before both are stored.
            angleErrorDelta = angleError - angle;
            angleError = angle;
            if (tiltToMatchLook)
            {
                rb.AddRelativeTorque(0f, (angle * rotationGainP + angleErrorDelta * rotationGainD) * torqueFactor, 0f, ForceMode.Acceleration);
            }
            aimDirection = autopilotLookTarget.position - base.transform.position;
            // Pitch error is the negative elevation of the target above the body's plane; here the
            // delta and stored error use the angle before clamping.
            angle = 0f - AngleAbovePlane(aimDirection.normalized, base.transform.up);
            angleVErrorDelta = angleVError - angle;
            angleVError = angle;
            angle = Mathf.Clamp(angle, -30f, 30f);
            if (tiltToMatchLook)
            {
                rb.AddRelativeTorque((angle * rotationGainP + angleVErrorDelta * rotationGainD) * torqueFactor, 0f, 0f, ForceMode.Acceleration);
            }
            // Roll error is the signed angle about forward between rollVector and the body's up,
            // projected onto the plane normal to right × rollVector.
            aimDirection = Vector3.ProjectOnPlane(base.transform.up, Vector3.Cross(base.transform.right, rollVector)).normalized;
            angle = Vector3.SignedAngle(aimDirection, rollVector, base.transform.forward);
            angleRErrorDelta = angleRError - angle;
            angleRError = angle;
            angle = Mathf.Clamp(angle, -30f, 30f);
            if (tiltToMatchLook)
            {
                rb.AddRelativeTorque(0f, 0f, (angle * rotationGainP + angleRErrorDelta * rotationGainD) * torqueFactor, ForceMode.Acceleration);
            }
        }
        // Traction is applied after ManageJump, so the jump uses the unscaled movement.
        localMovement *= tractionFactor;
        force += base.transform.TransformDirection(localMovement);
        rb.AddForce(force, ForceMode.Acceleration);
    }

    private void ManageJump(Vector3 localMovement)
    {
        // The cooldown only counts while some leg is grounded, and a jump requested during
        // cooldown is dropped, not delayed.
        if (groundedLegs > 0)
        {
            jumpCooldownTimer += Time.fixedDeltaTime;
        }
        if (jumpCooldownTimer < jumpCooldown)
        {
            jumpQueued = false;
        }
        if (jumpQueued)
        {
            jumpQueued = false;
            jumpCooldownTimer = 0f;
            Vector3 jumpImpulse = base.transform.up * jumpForce;
            jumpImpulse += base.transform.TransformDirection(localMovement * jumpMovementMultiplier);
            // Scaled by the grounded share: jumpForce 100 with 3 of 6 legs grounded gives 50
            // upward. The cooldown still resets when no leg is grounded.
            jumpImpulse *= (float)groundedLegs / (float)legs.Length;
            rb.AddForce(jumpImpulse, ForceMode.Impulse);
            SpiderLeg[] array = legs;
            foreach (SpiderLeg spiderLeg in array)
            {
                if (!spiderLeg.stepSound.isPlaying)
                {
                    spiderLeg.stepSound.Play();
                }
            }
        }
    }

    public Vector3 GetVelocityAtPoint(Vector3 p)
    {
        return rb.GetPointVelocity(p);
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawRay(base.transform.up + base.transform.position, base.transform.up);
        Gizmos.color = Color.blue;
        Gizmos.DrawRay(base.transform.up + base.transform.position, newUp);
        Gizmos.color = Color.green;
        Gizmos.DrawRay(base.transform.up + base.transform.position, Vector3.Cross(base.transform.up, newUp).normalized);
    }

    private float AngleAbovePlane(Vector3 direction, Vector3 normal)
    {
        // For unit vectors the dot product is the sine of the elevation angle, and 57.29578
        // converts radians to degrees.
        return Mathf.Asin(Vector3.Dot(direction, normal)) * 57.29578f;
    }
}
