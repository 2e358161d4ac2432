/*
 * Applies a damped torque that rolls the ship back toward level about one configured axis, and
 * reports a pressure cost while it does so. Awake hooks the part's initialize and disable/rebuild
 * events. Initialization files the part into a cannon list by group number, registers the pressure
 * draw and caches the rigidbody and axis. Each physics step measures roll and feeds it to a
 * proportional-derivative formula. The resulting torque is stored so that Update can reuse it to
 * spin a visual transform.
 */
using UnityEngine;

public class ShipRollCorrector : MonoBehaviour
{
    [SerializeField]
    float correctionKP = 1;
    [SerializeField]
    float correcitonKD = 1;
    [SerializeField]
    shipPart sp;
    [SerializeField]
    int pressureDraw;

    Rigidbody rb;

    float lastRoll;
    float lastTorqueMagnitudeApplied;

    [SerializeField]
    Transform spinnyTransform;
    [SerializeField]
    float spinnySpeedMultiplier = 0.01f;

    [SerializeField]
    Vector3 localAxis = Vector3.up;

    bool alwaysOn = false;

    Vector3 localUp;

    private void Awake()
    {
        sp.initialize += InitializeRollCorrector;
        sp.SubscribeDisableRebuild(DisableRollCorrector, ReinstanteRollCorrector);
    }

    void InitializeRollCorrector()
    {
        // Group -1 keeps the corrector running and drawing pressure whatever the part's active
        // flag is.
        alwaysOn = sp.groupNum == -1;
        if (sp.groupNum == 0)
            sp.sProps.portsideCannons.Add(sp);
        else if (sp.groupNum == 1)
            sp.sProps.starboardCannons.Add(sp);
        else if (sp.groupNum == 2)
            sp.sProps.forwardCannons.Add(sp);
        else if (sp.groupNum == 3)
            sp.sProps.aftCannons.Add(sp);
        sp.sm.SubscribeDraw(GetPressureDraw);
        rb = sp.sm.rb;

        // The part's local rotation is applied to the axis once, and FixedUpdate then treats the
        // result as a fixed ship-space axis.
        localUp = (transform.localRotation * localAxis);
    }

    void GetPressureDraw(ref int draw)
    {
        draw += (sp.active || alwaysOn) ? pressureDraw : 0;
    }
    void DisableRollCorrector()
    {
        sp.sm.UnsubscribeDraw(GetPressureDraw);
    }
    void ReinstanteRollCorrector()
    {
        sp.sm.SubscribeDraw(GetPressureDraw);
    }
    private void FixedUpdate()
    {
        if(sp.active || alwaysOn)
        {
            Vector3 up = (sp.sm.transform.rotation * localUp);

            // The inertia along the axis is mapped from 0..20000 onto a 0.25..1 gain; for example,
            // 10000 gives 0.625.
            float inertia = Mathf.Abs(Vector3.Dot(up, sp.sm.rb.inertiaTensor));
            inertia = Mathf.InverseLerp(0, 20000, inertia);
            inertia = Mathf.Lerp(0.25f, 1, inertia);

            Vector3 shouldBePlayspace = Vector3.ProjectOnPlane(Vector3.up, up).normalized;
            float roll = -Vector3.SignedAngle(Vector3.ProjectOnPlane(sp.sm.transform.up, up).normalized, shouldBePlayspace, up);
            if (roll > 180)
                roll -= 360;
            // The error is capped at ±10 degrees and then halved, so 30 degrees of roll becomes 5.
            roll = Mathf.Clamp(roll, -10, 10) / 2;
            // Correction fades linearly to zero as the axis nears vertical (|dot| from 0.9 to 1),
            // where both projections above collapse toward zero.
            roll *= Mathf.Lerp(1, 0, Mathf.InverseLerp(0.9f, 1, Mathf.Abs(Vector3.Dot(Vector3.up, up))));
            // A proportional term minus a derivative on the change since the last step, scaled by
            // the inertia gain and the ship's efficiency.
            lastTorqueMagnitudeApplied = inertia * ((roll * correctionKP - correcitonKD * (roll - lastRoll)) * sp.sm.efficiency);
            rb.AddRelativeTorque(localUp * lastTorqueMagnitudeApplied);
            lastRoll = roll;
        }
    }

    private void Update()
    {
        if (spinnyTransform)
            spinnyTransform.Rotate(0, lastTorqueMagnitudeApplied * spinnySpeedMultiplier * Time.deltaTime, 0);
    }
}
