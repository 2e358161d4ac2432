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

    private float jumpCooldownTimer = 100f;

    private float jumpCooldown = 3f;

    [NonSerialized]
    public Vector3 rollVector;

    private int groundedLegs;

    private Vector3 newUp = Vector3.zero;

    private void Start()
    {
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
        int num = 0;
        groundedLegs = 0;
        SpiderLeg[] array = legs;
        foreach (SpiderLeg spiderLeg in array)
        {
            newUp += spiderLeg.footingNormal;
            if (spiderLeg.grounded)
            {
                rb.AddForce(-Physics.gravity / legs.Length, ForceMode.Acceleration);
                Vector3 vector = spiderLeg.footingNormal;
                vector *= spiderLeg.ApplyGains(targetHeight + inputJump, heightAdjustmentSpeed, heightAdjustmentDamping) / (float)legs.Length;
                if (!tiltToMatchLook & (jumpCooldownTimer > 0.4f))
                {
                    rb.AddTorque(Vector3.Cross(spiderLeg.transform.position - base.transform.position, vector), ForceMode.VelocityChange);
                }
                rb.AddForce(vector, ForceMode.VelocityChange);
                groundedLegs++;
            }
            if (spiderLeg.IsStepping())
            {
                num++;
            }
        }
        newUp /= legs.Length;
        Vector3 vector2 = Vector3.zero;
        SpiderLeg[] array2 = legs;
        foreach (SpiderLeg spiderLeg2 in array2)
        {
            if (spiderLeg2.grounded)
            {
                vector2 += spiderLeg2.bodyDelta / ((float)groundedLegs);
            }
        }
        rb.AddForce(vector2 / Time.fixedDeltaTime * ridingCoefficient, ForceMode.Acceleration);
        float num2 = (float)(legs.Length - num) / ((float)legs.Length);
        num2 *= ((float)groundedLegs / ((float)legs.Length) * 0.9f + 0.1f);
        Vector3 vector3 = Vector3.zero;
        Vector3 vector4 = Vector3.zero;
        if (!autopilot)
        {
            vector4.z = inputForward;
            if (tiltToMatchLook)
            {
                vector4.x = inputHorizontal;
            }
            else
            {
                rb.AddTorque(base.transform.up * (inputHorizontal * spinSpeed), ForceMode.Acceleration);
            }
            vector4.Normalize();
            vector4 *= movementSpeed * fixedDeltaTime;
        }
        else
        {
            Vector3 vector5 = autopilotTarget.position - base.transform.position;
            positionErrorDelta = vector5 - positionError;
            positionError = vector5;
            vector5 = Vector3.ProjectOnPlane(vector5, base.transform.up);
            vector5 = Vector3.ClampMagnitude(vector5 * positionGainP + positionErrorDelta * positionGainD, movementSpeed);
            vector4 = base.transform.InverseTransformDirection(vector5) * fixedDeltaTime;
        }
        ManageJump(vector4);
        if (autoAim)
        {
            float num3 = num2;
            if (tiltToMatchLook)
            {
                num3 = Mathf.Max(num2, 0.1f);
            }
            Vector3 vector6 = autopilotLookTarget.position - base.transform.position;
            vector6 = Vector3.ProjectOnPlane(vector6, base.transform.up).normalized;
            float num4 = Vector3.SignedAngle(base.transform.forward, vector6, base.transform.up);
            num4 = Mathf.Clamp(num4, -30f, 30f);
            angleErrorDelta = angleError - num4;
            angleError = num4;
            if (tiltToMatchLook)
            {
                rb.AddRelativeTorque(0f, (num4 * rotationGainP + angleErrorDelta * rotationGainD) * num3, 0f, ForceMode.Acceleration);
            }
            vector6 = autopilotLookTarget.position - base.transform.position;
            num4 = 0f - AngleAbovePlane(vector6.normalized, base.transform.up);
            angleVErrorDelta = angleVError - num4;
            angleVError = num4;
            num4 = Mathf.Clamp(num4, -30f, 30f);
            if (tiltToMatchLook)
            {
                rb.AddRelativeTorque((num4 * rotationGainP + angleVErrorDelta * rotationGainD) * num3, 0f, 0f, ForceMode.Acceleration);
            }
            vector6 = Vector3.ProjectOnPlane(base.transform.up, Vector3.Cross(base.transform.right, rollVector)).normalized;
            num4 = Vector3.SignedAngle(vector6, rollVector, base.transform.forward);
            angleRErrorDelta = angleRError - num4;
            angleRError = num4;
            num4 = Mathf.Clamp(num4, -30f, 30f);
            if (tiltToMatchLook)
            {
                rb.AddRelativeTorque(0f, 0f, (num4 * rotationGainP + angleRErrorDelta * rotationGainD) * num3, ForceMode.Acceleration);
            }
        }
        vector4 *= num2;
        vector3 += base.transform.TransformDirection(vector4);
        rb.AddForce(vector3, ForceMode.Acceleration);
    }

    private void ManageJump(Vector3 localMovement)
    {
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
            Vector3 vector = base.transform.up * jumpForce;
            vector += base.transform.TransformDirection(localMovement * jumpMovementMultiplier);
            vector *= (float)groundedLegs / (float)legs.Length;
            rb.AddForce(vector, ForceMode.Impulse);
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
        return Mathf.Asin(Vector3.Dot(direction, normal)) * 57.29578f;
    }
}
