/*
 * Adds a propellor's thrust to its ship. On initialize it classifies the rotated thrust direction
 * as forward, side or vertical and adds its share to the ship's shipProps totals.
 * SpoolToDesiredSpeed moves speedMod in bounded steps, GetThrust turns it into force, and damage
 * lowers it. The disable and rebuild callbacks undo and redo the registration. Update spins the
 * blade or drives the animator to match.
 */
using System.Collections.Generic;
using UnityEngine;

public class propellor : MonoBehaviour
{
    [Header("FAKE PROPELLOR")]
    public int speedMod;
    public shipPart partData;
    shipManager ship;
    [SerializeField] Animator a;


    //FLIGHT
    public Vector3 thrustDirection;
    public Vector3 thrustOff;
    public int aSpeed;
    public int sideMode;
    [SerializeField] int pressureDraw;

    [SerializeField] int spoolSpeed = 2;

    Vector3 thrustContribution;
    public Vector3 thrust;
    [SerializeField] int thrustForce;

    public Vector3 localThrustPoint;


    public bool excludeAudio = true;
    [SerializeField] bool usesAnimator;
    [SerializeField] Transform propBladeTransform;
    /// <summary>
    /// The forward and reverse limits swap for propellors that face negative x or y.
    /// </summary>
    int maxSpeed = 150, maxForwardSpeed = 150, maxReverseSpeed = 50;
    float spinningAtSpeed = 0;

    bool playingAnimation = true;

    [SerializeField] float spinSpeed = 10;

    private void Awake()
    {
        aSpeed = Animator.StringToHash("Speed");
        partData.initialize += InitProps;
        partData.SubscribeDisableRebuild(disableSpecial, ReinstatePart);
        partData.SubscribeDamageEvent(OnTakeDamage);
        // True exactly when an Animator is assigned.
        usesAnimator = a;
    }
    /// <summary>
    /// Negative damage is ignored; otherwise the power magnitude drops by 75% of the damage without
    /// passing zero. speedMod -40 with damage 20 gives -40 - (-15) = -25.
    /// </summary>
    void OnTakeDamage(int damage)
    {
        if (damage < 0)
        {
            return;
        }

        int directionSign = System.Math.Sign(speedMod);

        int storedSpeed = directionSign * speedMod;
        int toHinder = directionSign * Mathf.Min(damage * 75 / 100, storedSpeed);

        speedMod -= toHinder;
    }
    private void Start()
    {
        // Without local player control, when a CellManager exists, the animator is destroyed and
        // Update stops.
        if (!playercontrol.localPC && CellManager.cellManager && a)
        { Destroy(a); enabled = false; }
    }
    private void GetPressureDraw(ref int draw)
    {
        // Adds draw only while the propellor is turning.
        draw += speedMod != 0 ? pressureDraw : 0;
    }

    public void InitProps()
    {
        ship = partData.sm;
        ship.SubscribeDraw(GetPressureDraw);

        ship.sProps.propCount++;

        //FLIGHT PROPS
        Quaternion rot = transform.localRotation;
        thrustDirection = rot * thrustDirection;
        localThrustPoint = transform.localPosition + rot * thrustOff;
        // Propellors on the left side without an animator mirror the blade and reverse the spin.
        if (localThrustPoint.x < 0 && !usesAnimator)
        {
            spinSpeed *= -1;
            propBladeTransform.localScale = new Vector3(-1f, 1f, 1f);
        }
        if (thrustDirection.z < 0)
        {
            spinSpeed *= -1;
        }

        ship.propSpin.Play();

        shipProps sProps = ship.sProps;
        // The axis counts when its component is above 0.9; only forward propellors add to
        // PropellorThrust, and those more than 0.5 right of centre allow point turns.
        if (Mathf.Abs(thrustDirection.z) > 0.9f)
        {
            sProps.thrustParts.Add(this);
            sProps.thrustPartsCt++;
            ship.pressureReq += partData.props.pressureDraw;

            sProps.PropellorTorque += thrustForce * Mathf.Abs(localThrustPoint.x);

            sProps.PropellorThrust += thrustForce;
            if (localThrustPoint.x > 0.5f)
            {
                sProps.canPointTurn = true;
            }
        }
        else if (Mathf.Abs(thrustDirection.x) > 0.9f)
        {
            sideMode = 1;
            sProps.thrustParts.Add(this);
            sProps.thrustPartsCt++;
            ship.pressureReq += partData.props.pressureDraw;

            sProps.PropellorTorque += thrustForce * Mathf.Abs(localThrustPoint.x);

            if (thrustDirection.x < 0)
            {
                int swap = maxForwardSpeed;
                maxForwardSpeed = maxReverseSpeed;
                maxReverseSpeed = swap;
            }
        }
        else if (Mathf.Abs(thrustDirection.y) > 0.9f)
        {
            sideMode = 2;
            sProps.thrustParts.Add(this);
            sProps.thrustPartsCt++;
            ship.pressureReq += partData.props.pressureDraw;
            ship.sProps.ballastThrust += thrustForce;

            if (thrustDirection.y < 0)
            {
                int swap = maxForwardSpeed;
                maxForwardSpeed = maxReverseSpeed;
                maxReverseSpeed = swap;
            }
        }

        // Directions become positive, so the sign of thrust comes only from speedMod.
        thrustDirection.x = Mathf.Abs(thrustDirection.x);
        thrustDirection.y = Mathf.Abs(thrustDirection.y);
        thrustDirection.z = Mathf.Abs(thrustDirection.z);
    }

    /// <summary>
    /// Raw force is divided by the active limit and thrust by 150. With speedMod 75, thrustForce 10
    /// and a direction of (0,0,1), 750 / 150 = 5 is added and thrust becomes (0,0,5).
    /// </summary>
    public void GetThrust()
    {
        thrust = thrustDirection * speedMod * thrustForce;
        ship.totalRelativeRawForce += thrust / (speedMod > 0 ? maxForwardSpeed : maxReverseSpeed);
        thrust /= maxSpeed;
    }
    /// <summary>
    /// Only ballast thrust is removed; torque and forward thrust totals stay.
    /// </summary>
    void disableSpecial()
    {
        ship.UnsubscribeDraw(GetPressureDraw);
        ship.sProps.thrustParts.Remove(this);
        ship.sProps.thrustPartsCt--;

        switch (sideMode)
        {
            case 2:
                ship.sProps.ballastThrust -= thrustForce;
                break;
        }
    }

    private void ReinstatePart()
    {
        ship.SubscribeDraw(GetPressureDraw);
        ship.sProps.thrustParts.Add(this);
        ship.sProps.thrustPartsCt++;

        // A rebuilt propellor starts at zero power.
        speedMod = 0;

        switch (sideMode)
        {
            case 2:
                ship.sProps.ballastThrust += thrustForce;
                break;
        }
    }

    public void SpoolToDesiredSpeed(int desiredPower)
    {
        // Moves at most spoolSpeed per call: 10 toward 100 with spoolSpeed 2 gives 12.
        speedMod += Mathf.Clamp(desiredPower - speedMod, -spoolSpeed, spoolSpeed);
        speedMod = Mathf.Clamp(speedMod, -maxReverseSpeed, maxForwardSpeed);
    }



    // Update is called once per frame
    private void Update()
    {
        //locomotion
        if (usesAnimator)
        {
            if (playingAnimation)
            {
                // Approaches the target speed at up to 750 units per second; the animator is off
                // above quality level 2.
                spinningAtSpeed = Mathf.MoveTowards(spinningAtSpeed, (ship.efficiency * speedMod), Time.deltaTime * maxSpeed * 5);

                a.SetFloat(aSpeed, spinningAtSpeed * 10 * spinSpeed);
                if (ship.qualityLevel > 2)
                { a.enabled = false; playingAnimation = false; }
            }
            else
            {
                if (ship.qualityLevel < 3)
                { a.enabled = true; playingAnimation = true; }
            }
        }
        else
        {
            spinningAtSpeed = Mathf.MoveTowards(spinningAtSpeed, spinSpeed * (ship.efficiency * speedMod), Time.deltaTime * maxSpeed * 5);
            propBladeTransform.Rotate(0, 0, spinningAtSpeed * Time.deltaTime * 60, Space.Self);
        }
    }
}
