/*
 * Drives one WheelCollider as a ship part. When the root has a shipManager, Awake hooks GetThrust
 * into the thrust pass, ApplyThrust into the post-limit pass, GetDraw into power draw and
 * FinalizeWheel into finalize. GetThrust eases steering and acceleration toward the ship's input
 * and adds this wheel's raw force to sm.totalRelativeRawForce. ApplyThrust then turns those values
 * into motor, brake and steer settings and poses the visible wheel. DisablePart and ReinstatePart
 * undo and redo the registration and the leg and wheel counts. Without a shipManager the wheel
 * sets itself up at once and Update only animates it.
 */
using System;
using UnityEngine;

public class ShipWheel : MonoBehaviour
{
    [SerializeField]
    private WheelCollider wheel;

    [SerializeField]
    private float moveThrust;

    [SerializeField]
    private float brakeForce;

    [SerializeField]
    private float turnAngle = 30f;

    [SerializeField]
    private int movingDraw = 600;

    [SerializeField]
    private int turningDraw = 30;

    /// <summary>
    /// Set to -1 in InitPart when the part faces against the body's forward, which flips the thrust
    /// direction and the texture scroll.
    /// </summary>
    private float directionModifier = 1f;

    public bool grounded;

    private Rigidbody body;

    private shipManager sm;

    [SerializeField]
    private shipPart sp;

    [SerializeField]
    private Transform wheelTransform;

    [SerializeField]
    private Transform wheelPivotTransform;

    /// <summary>
    /// Set to -1 for wheels behind the body's origin (local z &lt; 0), so their steering target is
    /// the inverse of front wheels'.
    /// </summary>
    private float locationModifier = 1f;

    /// <summary>
    /// Set to -1 for wheels left of the origin (local x &lt; 0); tank controls use it to drive the
    /// two sides in opposite directions.
    /// </summary>
    private float xLocationModifier = 1f;

    private float turnMagnitude;

    private float accelerationMagnitude;

    [SerializeField]
    private float suspensionStiffness = 1f;

    [SerializeField]
    private float suspensionDamperRatio = 0.2f;

    [SerializeField]
    private float thrustBudgetEfficiency = 1f;

    [SerializeField]
    private bool tankControls;

    [SerializeField]
    private WheelCollider[] wheelGroup;

    [SerializeField]
    private float targetSpeed = 22f;

    [SerializeField]
    private Transform hydraulicTransform;

    [SerializeField]
    private float turnSpeed = 2f;

    [SerializeField]
    private float accelerationSpeed = 0.5f;

    [SerializeField]
    private bool animateMaterial;

    [SerializeField]
    private Renderer materialSource;

    [SerializeField]
    private float animationSpeed = 1f;

    private Material animatedMaterial;

    private float animationOffset;

    private Vector3 localThrustDirection;

    private int weaponGroup;

    private float maxRPM;

    [SerializeField]
    private float turningFriction = 1f;

    [SerializeField]
    private bool adjustFrictionWhenTurning;

    private float startFriction = 1f;

    private WheelFrictionCurve frictionCurve;

    /// <summary>
    /// Holds the brake on until the ship first gets nonzero forward thrust.
    /// </summary>
    private bool spawnBrake = true;

    private bool braked;

    /// <summary>
    /// False when wheel physics is skipped on this client; GetThrust then only holds the ship up
    /// with a direct force.
    /// </summary>
    private bool simulate = true;

    private float wheelGroupMultiplier = 1f;

    private void Awake()
    {
        sm = base.transform.root.GetComponent<shipManager>();
        if (sm)
        {
            body = sm.rb;
            sm.applyThrustsCallback += GetThrust;
            sm.applyPostLimitThrustsCallback += ApplyThrust;
            sm.sProps.legCount++;
            sm.sProps.wheelCount++;
            sp.initialize += InitPart;
            sp.SubscribeDisableRebuild(DisablePart, ReinstatePart);
            sm.SubscribeFinalize(FinalizeWheel);
            sm.SubscribeDraw(GetDraw);
        }
        else
        {
            body = base.transform.root.GetComponent<Rigidbody>();
            InitPart();
            FinalizeWheel();
        }
        // Wheel rpm at which rim speed equals targetSpeed: with targetSpeed 22 and radius 0.5, 22
        // / 3.1416 ≈ 7 rev/s, × 60 ≈ 420 rpm.
        maxRPM = targetSpeed / (Mathf.PI * 2f * wheel.radius) * 60f;
        // Uses 30 physics substeps both below and above a 5 m/s speed threshold.
        wheel.ConfigureVehicleSubsteps(5f, 30, 30);
        if (adjustFrictionWhenTurning)
        {
            // WheelFrictionCurve is a struct, so this is a copy; GetThrust edits it and must
            // assign it back to the wheel.
            frictionCurve = wheel.sidewaysFriction;
            startFriction = frictionCurve.stiffness;
        }
        if (animateMaterial)
        {
            animatedMaterial = materialSource.material;
            animatedMaterial.mainTextureOffset = new Vector2(0f, 0f);
        }
    }

    private void InitPart()
    {
        Transform partTransform = sp.transform;
        // A negative dot product means the part points backwards relative to the body.
        if (Vector3.Dot(partTransform.forward, body.transform.forward) < 0f)
        {
            directionModifier = -1f;
        }
        if (partTransform.localPosition.z < 0f)
        {
            locationModifier = -1f;
        }
        if (partTransform.localPosition.x < 0f)
        {
            xLocationModifier = -1f;
        }
        weaponGroup = sp.groupNum;
        if (sm)
        {
            sm.tireLoop.Play();
        }
        // Thrust direction kept in body-local space, so later force sums stay relative to the
        // ship.
        localThrustDirection = body.transform.InverseTransformDirection(sp.transform.forward * directionModifier);
        wheel.transform.parent = body.transform;
    }

    private void DisablePart()
    {
        sm.sProps.legCount--;
        sm.sProps.wheelCount--;
        sm.UnsubscribeDraw(GetDraw);
        sm.applyThrustsCallback -= GetThrust;
        sm.applyPostLimitThrustsCallback -= ApplyThrust;
        wheel.gameObject.SetActive(false);
        // The last active wheel stops the shared tire sound; ReinstatePart restarts it when the
        // count returns to 1.
        if (sm.sProps.wheelCount == 0)
        {
            sm.tireLoop.Stop();
        }
    }

    private void ReinstatePart()
    {
        sm.sProps.legCount++;
        sm.sProps.wheelCount++;
        sm.SubscribeDraw(GetDraw);
        sm.applyThrustsCallback += GetThrust;
        sm.applyPostLimitThrustsCallback += ApplyThrust;
        // Clearing both ramps makes a reinstated wheel start from rest, not from its values before
        // disabling.
        accelerationMagnitude = 0f;
        turnMagnitude = 0f;
        wheel.gameObject.SetActive(true);
        if (sm.sProps.wheelCount == 1)
        {
            sm.tireLoop.Play();
        }
    }

    private void FinalizeWheel()
    {
        int legCount = 1;
        if (sm)
        {
            legCount = sm.sProps.legCount;
        }
        JointSpring suspensionSpring = default(JointSpring);
        // Spring scales with mass and is split across legs: mass 30000, 4 legs, stiffness 1 gives
        // 35000 × 20 / 4 = 175000, and a damper ratio of 0.2 gives 35000.
        suspensionSpring.spring = body.mass / 30000f * 35000f * 20f / (float)legCount * suspensionStiffness;
        suspensionSpring.targetPosition = 0.3f;
        suspensionSpring.damper = suspensionSpring.spring * suspensionDamperRatio;
        wheel.suspensionSpring = suspensionSpring;
    }

    private void Update()
    {
        if (sm)
        {
            if (simulate)
            {
                // Above quality level 2 a client without authority stops simulating; it resumes
                // once quality drops below 3 or authority is gained.
                if (sm.qualityLevel > 2 & !sm.HasAuthority())
                {
                    simulate = false;
                    grounded = false;
                }
                if (animateMaterial)
                {
                    // rpm × circumference / 60 is rim speed in m/s, so the texture scrolls with
                    // the tire surface.
                    animationOffset += wheel.rpm * (Mathf.PI * 2f * wheel.radius) / 60f * Time.deltaTime * animationSpeed * directionModifier;
                    animatedMaterial.mainTextureOffset = new Vector2(0f, animationOffset);
                }
            }
            else if (sm.qualityLevel < 3 | sm.HasAuthority())
            {
                simulate = true;
            }
        }
        else
        {
            AnimateWheel();
        }
    }

    /// <summary>
    /// Adds movingDraw for forward thrust, or for turning under tank controls, plus turningDraw for
    /// any turn; a braked wheel adds nothing.
    /// </summary>
    private void GetDraw(ref int draw)
    {
        if (!braked)
        {
            if (sm.fThrust != 0f | tankControls & sm.vTurn != 0f)
            {
                draw += movingDraw;
            }
            if (sm.vTurn != 0f)
            {
                draw += turningDraw;
            }
        }
    }

    private bool GetBraking()
    {
        // & binds tighter than |, so this is spawnBrake OR (the wheel's weapon group is on AND the
        // group number is not negative).
        return spawnBrake | sm.GetWeaponGroup(weaponGroup) & weaponGroup > -1;
    }

    private void GetThrust()
    {
        if (sm.fThrust != 0f)
        {
            spawnBrake = false;
        }
        if (!simulate)
        {
            // When not simulated, each leg pushes up its share of the ship's unlifted weight in
            // place of wheel contact.
            float weightPerLeg = sm.unliftedWeight;
            weightPerLeg /= (float)sm.sProps.legCount;
            body.AddForce(Vector3.up * weightPerLeg);
            return;
        }
        if (adjustFrictionWhenTurning)
        {
            // Sideways grip blends from its starting stiffness toward turningFriction as the
            // absolute turn input rises from 0 to 1.
            frictionCurve.stiffness = Mathf.Lerp(startFriction, turningFriction, Mathf.Abs(sm.vTurn));
            wheel.sidewaysFriction = frictionCurve;
        }
        grounded = wheel.isGrounded;
        // Max keeps the value already set by the loudest wheel. At half maxRPM, volume clamps to 1
        // and pitch is 0.6 + 0.5 / 2.2 ≈ 0.83.
        sm.tireLoop.volume = Mathf.Max(sm.tireLoop.volume, Mathf.Clamp01(Mathf.Abs(wheel.rpm * 2f) / maxRPM));
        sm.tireLoop.pitch = Mathf.Max(sm.tireLoop.pitch, 0.6f + Mathf.Clamp01(Mathf.Abs(wheel.rpm) / maxRPM) / 2.2f);
        // Steering eases toward the input at turnSpeed units per second, inverted for rear wheels.
        turnMagnitude = Mathf.MoveTowards(turnMagnitude, sm.vTurn * locationModifier, Time.fixedDeltaTime * turnSpeed);
        if (GetBraking())
        {
            // While braking, acceleration decays toward zero and this wheel adds no force.
            accelerationMagnitude = Mathf.MoveTowards(accelerationMagnitude, 0f, Time.fixedDeltaTime * accelerationSpeed);
            return;
        }
        wheelGroupMultiplier = 1f;
        if (tankControls & grounded)
        {
            // Starts at 1 to count this already grounded wheel. The multiplier is 1 + (3 − n) / n:
            // one grounded wheel gives 3, three give 1, four give 0.75.
            int groundedWheels = 1;
            WheelCollider[] array = wheelGroup;
            foreach (WheelCollider wheelCollider in array)
            {
                if (wheelCollider.isGrounded)
                {
                    groundedWheels++;
                }
            }
            wheelGroupMultiplier += (float)(3 - groundedWheels) / (float)groundedWheels;
        }
        // A tank-control wheel only contributes force while it touches the ground.
        if (!tankControls | grounded)
        {
            sm.totalRelativeRawForce += moveThrust * accelerationMagnitude / wheel.radius * localThrustDirection * thrustBudgetEfficiency * wheelGroupMultiplier;
        }
        float targetAcceleration = sm.fThrust;
        if (tankControls)
        {
            if (targetAcceleration == 0f)
            {
                // With no forward input, sides spin in opposite directions to turn in place. With
                // full forward and full turn, a left wheel gets 1 + 0.5, clamped to 1, and a right
                // wheel gets 0.5.
                targetAcceleration = (0f - sm.vTurn) * xLocationModifier;
            }
            else
            {
                targetAcceleration = Mathf.Clamp(targetAcceleration - sm.vTurn * xLocationModifier / 2f, -1f, 1f);
            }
        }
        accelerationMagnitude = Mathf.MoveTowards(accelerationMagnitude, targetAcceleration, Time.fixedDeltaTime * accelerationSpeed);
    }

    private void OnDrawGizmos()
    {
        if (sm)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawRay(base.transform.position, sm.transform.rotation * localThrustDirection * directionModifier);
        }
    }

    private void ApplyThrust()
    {
        if (GetBraking())
        {
            wheel.brakeTorque = brakeForce;
            wheel.motorTorque = 0f;
            braked = true;
        }
        else
        {
            wheel.brakeTorque = 0f;
            // Torque follows the gap between target rpm (maxRPM × acceleration) and current rpm,
            // so it turns negative above the target. With acceleration 0.5, maxRPM 420 and rpm
            // 100, the gap is 110, times 0.5 is 55, then scaled by thrust, force reduction,
            // efficiency squared and the group multiplier.
            wheel.motorTorque = moveThrust * sm.forceReduction * (maxRPM * accelerationMagnitude - wheel.rpm) * Mathf.Abs(accelerationMagnitude) * sm.efficiency * sm.efficiency * wheelGroupMultiplier;
            braked = false;
        }
        // Lower ship efficiency shrinks the steering angle linearly.
        wheel.steerAngle = turnAngle * turnMagnitude * sm.efficiency;
        AnimateWheel();
    }

    private void AnimateWheel()
    {
        wheel.GetWorldPose(out var pos, out var quat);
        hydraulicTransform.position = pos;
        // The hydraulic keeps only its local x from the wheel pose, so it slides sideways with
        // suspension travel but not along y or z.
        Vector3 localPosition = hydraulicTransform.localPosition;
        localPosition.z = 0f;
        localPosition.y = 0f;
        hydraulicTransform.localPosition = localPosition;
        localPosition.x = 0f;
        // The pivot yaws by the negative steer angle, with x and z zeroed.
        localPosition.y = 0f - wheel.steerAngle;
        wheelPivotTransform.localEulerAngles = localPosition;
        wheelTransform.rotation = quat;
    }

    private void FixedUpdate()
    {
    }

    private void OnDestroy()
    {
        // Destroys the per-renderer material copy made by accessing .material in Awake.
        if (animatedMaterial)
        {
            UnityEngine.Object.Destroy(animatedMaterial);
        }
    }
}
