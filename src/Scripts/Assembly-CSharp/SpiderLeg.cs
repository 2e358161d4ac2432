using UnityEngine;

public class SpiderLeg: MonoBehaviour {

	[SerializeField]	private Transform shoulder;
	[SerializeField]	private Transform elbow;
	[SerializeField]	private Transform hand;
	[SerializeField]	private Transform tip;

	[SerializeField]	private float handLength = 1;

	// negative is normal: arms knees bend the same way as in real life
	[SerializeField]	private float solveBias = -1;
	// time taken to complete a step
	[SerializeField]	private float stepDuration = 0.1f;
	// peak of step, relative to whole leg size
	[SerializeField]	private float stepAnimationHeight = 1;
	// how much the hand leans in relative to the 'up'
	[SerializeField]	private float leanInHand;
	// if the hand should align with the normal of the foot if present
	[SerializeField]	private bool alignHandWithForearm;
	// layers the foothold raycast can hit
	[SerializeField]	private int legRayMask = (1<<0) | (1<<8);
	[SerializeField]	private float stepAdvance = 0.85f;
	// how far back the step goes away from the body
	[SerializeField]	private float stepKickBackMagnitude;
	// step direction
	private Vector3 stepDirection;
	// timer for step animation
	private float stepTimer;

	// the gains for the balance are negative, so make them a negative number.
	[SerializeField]	private bool tryToBalance;
	// force that will be applied to balance the ship each fixedupdate
	[SerializeField]	private float balanceStrength = -1000;
	[SerializeField]	private float balanceStrengthD = -10000;
	// the error from the required normal from last frame. this and the current error are used to calculate the derivative.
	private Vector3 lastBalanceError;

	// A safe zone for the foot to access itself.
	[SerializeField]	private Transform safeFootZone;

	// Drag in the direction of the foot plane
	[SerializeField]	private float dragForce;

	// up of the leg's ray
	[SerializeField]	private Transform up;
	// other up vector from spot that isn't rotated at the shoulder
	[SerializeField]	private Transform otherUp;

	// the normal of the body that this leg is attached to
	[SerializeField]	private Transform bodyNormal;

    // height of the shoulder above the foot target
    public float rayLength = 1;

	// the target the foot will aim for
	[SerializeField]	private Transform target;

    [SerializeField] private float retractTime = 0.2f;
    [SerializeField] private Transform stepStartPosition;
    [SerializeField] private Transform retractPosition;
    [SerializeField] private Transform raycastOrigin;
    [SerializeField] private float raycastLength;
    RaycastHit hitData;
    public Rigidbody ridingBody;
	private Vector3 localPlantLocation;
	public Vector3 bodyDelta;

    public Vector3 footingNormal;
    private float totalLegLength;

    [SerializeField] private float topSpeed = 15;
    [SerializeField] private float topTurnSpeed = 15;
    [SerializeField] private float targetHeight = 6;
    [SerializeField] private float maxLiftForce = 5000;

    // how much leg drag is applied to other pressures (mass, drag, lift etc)
    Vector3 legTorqueReduction = Vector3.one * 0.015f;

    // idle pressure draw
    [SerializeField] private int idleDraw = 600;
    // travelling pressure draw
    [SerializeField] private int movingDraw = 600;

    [SerializeField] private float maxBodyAngle = 80;
    [SerializeField] private float minElbowAngle = 15;

    // difference between leg length from last fixedupdate, and this frame. used to add derivative controllers
    public float rayLengthDelta;
    

    [SerializeField] private float maxBalancingForce = 10000;
    [SerializeField] private float levelingGainP = 0.1f;
    [SerializeField] private float levelingGainD = 1.4f;
    [SerializeField] private float crouchMagnitude = 2;

    // if it is currently grounded and useful
    public bool grounded;
    // timer for leg retraction
    private float retractTimer;

    // whether this leg is fully simulated, or left to a cheaper mode
    bool simulate = true;

    // index of this leg among the ship's legs
    int legNumber;

    private void Awake() {
        // get the real length by summing the actual distances
		float shoulderToElbow = (shoulder.position-elbow.position).magnitude;
		float elbowToHand = (elbow.position-hand.position).magnitude;
		// Leg reach is measured once from the rest pose of the bones.
		totalLegLength = shoulderToElbow + elbowToHand;

        // detach the target so we can move it and work with worldspace movements
		target.parent = null;

		if ( isPart ) {
			// grab the ship related bits at startup
			// grab the ship manager
			sm = transform.root.GetComponent<shipManager>();
			body = sm.rb;
			// subscribe to ship methods
			sm.applyThrustsCallback += GetThrust;
            // The leg's index is the count at startup. DisablePart lowers the count but keeps this
            // index.
            legNumber = sm.sProps.legCount;
            sm.sProps.legCount++;

			// And the part methods
			sp.initialize += InitPart;
			sp.SubscribeDisableRebuild (DisablePart, ReinstatePart);
			sm.SubscribeDraw(GetDraw);
		}

        // if unassigned, use the shoulder
        if (!hipPivot) {
            // Solve measures segment lengths from hipPivot, so it must never be null.
            hipPivot = shoulder;
        }
    }

    [SerializeField] public Rigidbody body;

    [SerializeField] public AudioSource stepSound;
    [SerializeField] public AudioSource stepCompleteSound;
    shipManager sm;

	[SerializeField] bool isPart;
	[SerializeField] float moveThrust;
	[SerializeField] float turnThurst;
	[SerializeField] shipPart sp;
	int weaponGroup;
	
	void InitPart() {
		// Get the weapon group number from the partInfo.
		weaponGroup = sp.groupNum;
		bool refresh = false;
		legGroup = sm.GetShipWidePartData<ShipLegGroup>(out refresh, 0);
	}

	// hip setup
	[SerializeField] float hipLength;
	[SerializeField] Transform hipPivot;
	[SerializeField] Transform hipRight;

	public class ShipLegGroup : ShipWidePartData {
		public float tiltStrength;
		public override void FixedUpdate() {
			if (sm.tiltControls) {
				// build up the tilt from the lift input
				tiltStrength += Time.deltaTime * sm.uLift/3;
				tiltStrength = Mathf.Clamp(tiltStrength, -1, 1);
			} else{
				tiltStrength = 0;
			}
		}
	}
	ShipLegGroup legGroup;

	void DisablePart() {
        sm.sProps.legCount--;
		sm.UnsubscribeDraw(GetDraw);
		sm.applyThrustsCallback -= GetThrust;
	}

	void ReinstatePart() {
		sm.applyThrustsCallback += GetThrust;
		sm.SubscribeDraw(GetDraw);
        sm.sProps.legCount++;
	}

	void OnDestroy() {
		// remove the target
		if ( target ) {
			Destroy(target.gameObject);
		}
		legGroup = null;
    }

    Vector3 error;
    Vector3 normal;
    Vector3 legPlane;
    bool stepComplete;

    void OnDrawGizmos() {

		if ( safeFootZone ) {
			Gizmos.color = Color.red;
			Gizmos.DrawLine(safeFootZone.transform.position - safeFootZone.right * safeFootZone.localScale.x,safeFootZone.transform.position + safeFootZone.right * safeFootZone.localScale.x);
			Gizmos.DrawLine(safeFootZone.transform.position - safeFootZone.up * safeFootZone.localScale.y,safeFootZone.transform.position + safeFootZone.up * safeFootZone.localScale.y);
			Gizmos.DrawLine(safeFootZone.transform.position - safeFootZone.forward * safeFootZone.localScale.z,safeFootZone.transform.position + safeFootZone.forward * safeFootZone.localScale.z);
		}

		Gizmos.DrawLine(shoulder.position, desiredHandPosition);

        Gizmos.DrawLine(shoulder.position, hipPivot.position);

        Gizmos.color = Color.green;

        Gizmos.DrawRay(shoulder.position, -r1v);

        Gizmos.DrawLine(hipPivot.position,desiredHandPosition);

    }

    void Update() {

        // check for culling
        if (sm) {
            // if we were simulating, and the ship should be using a cheaper mode
            if (simulate) {
                // Above quality 2 and without authority, the leg stops simulating. grounded is
                // cleared so it no longer counts as standing.
                if (sm.qualityLevel > 2 & !sm.HasAuthority()) {
                    simulate = false;
                    grounded = false;
                }
            } else {
                // don't simulate this, and the ship can handle it now, then allow it
                if (sm.qualityLevel < 3 | sm.HasAuthority()) {
                    simulate = true;
                }
            }
        }

        // if the thing isn't using legs, don't simulate anything
        if (!simulate) {
            return;
        }

        // step animation stuff
        stepTimer += Time.deltaTime;
        // Each step is counted once. stepComplete is reset when a new footing is found, and the
        // count drives the turn order of the legs.
        if (sm && stepTimer > stepDuration && !stepComplete) {
            stepComplete = true;
            sm.sProps.stepCount++;
            if (stepCompleteSound & sm.qualityLevel < 2) {
                stepCompleteSound.Play();
            }
        }

        // determine if we should find a new footing position
        if (CheckForNewFooting()) {
            FindNewFooting();
        }

        // retrat stuff
        if (grounded) {
            // The timer rises while grounded and falls while in the air, so the foot blends
            // between planted and retracted.
            retractTimer += Time.deltaTime;
        }else {
            retractTimer -= Time.deltaTime;
        }
        // limit the timer and convert it to 0-1
        retractTimer = Mathf.Clamp(retractTimer, 0, retractTime);

        // solve the ik
        Solve();
	}

	void GetDraw(ref int draw) {
		if ( grounded ) {
			draw += idleDraw;
			if ( sm.fThrust!=0 ) {
				draw += movingDraw;
			}
		}
	}

	void GetThrust() {
        if (!simulate) {

			// An unsimulated leg still holds up its share of the weight, without the lift cap or
			// efficiency.
			float artificialGravityAdd = sm.unliftedWeight;
			artificialGravityAdd /= sm.sProps.legCount;
			body.AddForce(Vector3.up * artificialGravityAdd);

			return;
		}
		if ( grounded ) {
            // make the leg auto lift for gravity or artificial gravity. divided by num legs to get the amount this foot should apply
            float artificialGravity = sm.unliftedWeight;
            artificialGravity /= sm.sProps.legCount;

            // The per-leg share is capped, then scaled by efficiency. For example, 12000 weight on
            // 4 legs gives 3000; with a cap of 5000 and efficiency 0.5 that becomes 1500.
            artificialGravity = Mathf.Clamp(artificialGravity, 0, maxLiftForce) * sm.efficiency;
            body.AddForce(Vector3.up * artificialGravity);			

            // take normal from footing normal
            Vector3 upDir = Vector3.Slerp(Vector3.up, footingNormal, tryToBalance ? 0.5f : 1f);

			float adjustForce;

			if ( sm.tiltControls ) {
				// take the axis away from the direction from the center to this leg
                adjustForce = legGroup.tiltStrength * crouchMagnitude*  Mathf.Clamp(2.2f *sp.localCenterOfMass.z/sm.sProps.length, -1, 1);
			}else {
                adjustForce = sm.uLift * crouchMagnitude;
            }


			// scale the lift by the height controller, shared between the legs
			upDir *= ApplyGains(targetHeight + adjustForce, levelingGainP, levelingGainD) / sm.sProps.legCount;

			// add in the force of this leg, adjusting the torque it will cause
			sm.FakeAddForceAtPosition(upDir, sp.transform.position, legTorqueReduction, ForceMode.VelocityChange);

			// add the forward vector of the ship
            Vector3 legDirection = sm.transform.InverseTransformDirection(footingNormal);
            // Thrust runs along the ground in the ship's y-z plane. A flat local normal (0,1,0)
            // gives straight forward (0,0,1).
            Vector3 thrustDir = Vector3.Cross(Vector3.right, legDirection);
            thrustDir.x = 0;
            // Climbing is weighted four times before normalizing.
            thrustDir.y *= 4;
            thrustDir = thrustDir.normalized;
            // Legs push only while planted, not mid-step.
            upDir = thrustDir * (sm.efficiency * moveThrust * sm.fThrust * (IsStepping() ? 0 : 1));

			// apply drag
			Vector3 localvelocity = sm.localVelocity;
			// Drag is strongest with no forward input: a factor of 8 at zero thrust, easing to 0.5
			// at full thrust.
			sm.rb.AddRelativeForce( Mathf.Lerp(8, 0.5f, Mathf.Abs(sm.fThrust)) * dragForce * localvelocity);
			// Extra drag on motion across the thrust direction resists sliding sideways.
			sm.rb.AddRelativeForce(2 * dragForce * (localvelocity - Vector3.Project(localvelocity, thrustDir)));
			sm.totalRelativeRawForce += upDir;
            float currentSpeed = Vector3.Dot(sm.localVelocity, thrustDir);
            // Force scales with the speed left before topSpeed. For example, topSpeed 15 at 10
            // forward leaves 5. The sign makes reversing measure speed backwards.
            sm.totalRelativeForceHeightUnlimited += upDir * (topSpeed - currentSpeed * Mathf.Sign(sm.fThrust));

            // if we have a weapon group, replace the forward vector with the weapon group one
            if ( weaponGroup > -1 & sm.GetWeaponGroup(weaponGroup)) {
                upDir = Vector3.right * (sm.efficiency * moveThrust * sm.vTurn * (IsStepping() ? 0 : 1));
                sm.totalRelativeRawForce += upDir;
                currentSpeed = Vector3.Dot(sm.localVelocity, Vector3.right);
                sm.totalRelativeForceHeightUnlimited += upDir * (topSpeed - currentSpeed * Mathf.Sign(sm.vTurn));
            }else {
                // Turn by rotating
                float turnAmount = topTurnSpeed * sm.vTurn - sm.localAngularVelocity.y;
				// With no turn input, or when spinning against it, the gain is boosted from 20x up
				// to 100x. It is fully boosted at an angular speed of 0.2.
				if ( sm.vTurn == 0 || Mathf.Sign(sm.vTurn) != Mathf.Sign(sm.localAngularVelocity.y) ) {
					turnAmount *= 20 + 80 * Mathf.Clamp01(Mathf.Abs(sm.localAngularVelocity.y * 5));
				}
				// make the torque scale with the leg's distance from the center of mass
				upDir = Vector3.up * turnAmount * sm.efficiency * turnThurst * (IsStepping() ? 0 : 1) * Vector3.Magnitude(sp.localCenterOfMass-body.centerOfMass);
				sm.totalRelativeRawTorque += upDir / 3.5f;
                sm.totalRelativeTorques += upDir;
            }

			// balance controls when grounded
			if ( tryToBalance ) {
				// get axis to turn from 
				Vector3 axis = Vector3.Cross(Vector3.Slerp(Vector3.up, footingNormal, 0.4f),sm.transform.up);

                // This is a PD torque: axis is the error and (last - axis) is its negative change.
                // The gains are expected to be negative.
                sm.rb.AddTorque(axis * balanceStrength + ((lastBalanceError-axis) * balanceStrengthD));

				// new derivative
				lastBalanceError = axis;
			}
		}
	}

    void FixedUpdate() {

        if (!simulate) {
            return;
        }

        // set delta
		if ( ridingBody ) {
			// The target follows the body it stands on, and bodyDelta records that move for this
			// fixed step.
			Vector3 moveTargetTo = ridingBody.transform.TransformPoint(localPlantLocation);
			bodyDelta = moveTargetTo - target.position;
			target.position = moveTargetTo;
		} else {
			bodyDelta = Vector3.zero;
		}
	}

	public void Activate() {
		ridingBody = null;
	}

    private Vector3 desiredHandPosition;

    bool CheckForNewFooting() {

        normal = up.up;

		// get error
		error = target.position - shoulder.position;
		// get a normal that points towards one of the other legs
		legPlane = Vector3.Cross(error, normal).normalized;
		// get direction to lean the hand
		Vector3 forearmLeanDirection = Quaternion.AngleAxis(leanInHand, legPlane) * (normal * handLength);
		desiredHandPosition = target.position + forearmLeanDirection;

		// if using a safe foot zone, localise the hand position to the zone and check if it is within the zone
		if ( safeFootZone ) {
			Vector3 vec = safeFootZone.InverseTransformPoint(desiredHandPosition);
			// make this leg step sooner when it's its turn and it hasn't stepped for a while
			if ( sm && sm.sProps.stepCount%sm.sProps.legCount == legNumber && stepTimer > stepDuration*1.5f) {
				vec.x *= 2;
				vec.z *= 2;
			}

			// No new footing is searched until the current step has finished.
			return (vec.magnitude > 1 || !grounded) && stepTimer>stepDuration;

		} else {

			// get error to the zero at the ankle
			error = desiredHandPosition - shoulder.position;

			// get angle between shoulder forward and the hip/body matching direction
			float bodyAngle = Vector3.Angle(shoulder.forward, bodyNormal.forward);

			float elbowAngle = Vector3.Angle(-shoulder.forward, elbow.forward);

			// A step is needed when the foot is out of reach, the shoulder or knee is bent past
			// its limit, or the leg is not grounded.
			return (error.magnitude > totalLegLength || bodyAngle > maxBodyAngle || elbowAngle < minElbowAngle || !grounded) && stepTimer>stepDuration;
		}
	}

    void FindNewFooting() {

		error = body.GetPointVelocity(raycastOrigin.position);
		if ( ridingBody ) {
			error -= ridingBody.GetPointVelocity(raycastOrigin.position);
		}
		// Predicts how far the body moves relative to what it stands on during one step, with 10%
		// extra.
		error *= stepDuration * 1.1f;
		error += (raycastOrigin.position - tip.position) * stepAdvance;

		// Only the part sideways to the ray shifts its origin, so the ray's reach along forward is
		// unchanged.
		Vector3 raycastOriginCorrection = Vector3.ProjectOnPlane(error,raycastOrigin.forward);

		// store step start data
		stepStartPosition.position = tip.position;
        stepStartPosition.rotation = target.rotation;

        // do raycasts
        if (Physics.Raycast(raycastOrigin.position + raycastOriginCorrection, raycastOrigin.forward, out hitData, raycastLength, legRayMask)) {
            normal = otherUp.up;

            // get new shoulder position and error from target
            Vector3 shoulderPosition = shoulder.position;
            // Predicted shoulder position at the step's end, measured relative to any riding body,
            // to match the foot prediction.
            Vector3 shoulderMomentum = body.GetPointVelocity(shoulder.position) * stepDuration * 1.1f;
            shoulderMomentum = Vector3.ProjectOnPlane(shoulderMomentum,raycastOrigin.forward);
            shoulderPosition += shoulderMomentum;
			if ( ridingBody ) {
				shoulderPosition -= ridingBody.GetPointVelocity(shoulder.position) * stepDuration * 1.1f;
			}
            error = hitData.point - shoulderPosition;

            legPlane = Vector3.Cross(error, normal).normalized;

			// create direction to lean in the hand
			Vector3 hipFlat = Quaternion.AngleAxis(leanInHand, legPlane) * ((alignHandWithForearm ? hitData.normal : normal) * handLength);

			Vector3 rPos = hitData.point + hipFlat;

            // clamp the target
            error = rPos - shoulderPosition;
			
			// Keeps the hand within leg reach of the predicted shoulder. The target itself is the
			// foot, so hipFlat is taken off again below.
			error = Vector3.ClampMagnitude(error, totalLegLength);

            rPos = shoulderPosition + error;

            target.position = rPos - hipFlat;

            // align the target with the surface
            target.up = hitData.normal;

            // keep the target within the safe zone if there is one
            if ( safeFootZone ) {

                    // Momentum is removed so the zone check uses the current body position. It is
                    // added back when the foot is placed.
                    Vector3 safeZoneOrigin = safeFootZone.InverseTransformPoint(target.position - shoulderMomentum);
                    // Zone space is scaled by the zone transform, so outside means beyond one unit
                    // in that scaled space. The leg then hangs at full ray length and ungrounded.
                    if ( safeZoneOrigin.magnitude > 1 ) {
                        target.position = raycastOrigin.position + (raycastOrigin.forward*raycastLength);
                        grounded = false;
                        ridingBody = null;
                    } else {
                        target.position = safeFootZone.TransformPoint(safeZoneOrigin) + shoulderMomentum;
                        // Capped at 4 units so long steps don't kick back too far.
                        stepDirection = Vector3.ClampMagnitude(stepStartPosition.position - target.position,4);
                        grounded = true;
                        stepTimer = 0;
                        // Recording the plant point in the body's local space lets FixedUpdate
                        // carry the target along with that body.
                        if ( ridingBody != hitData.collider.attachedRigidbody ) {
                            ridingBody = hitData.collider.attachedRigidbody;
                            if ( ridingBody ) {
                                localPlantLocation = ridingBody.transform.InverseTransformPoint(target.position);
                            }
                        }else if ( ridingBody ) {
							localPlantLocation = ridingBody.transform.InverseTransformPoint(target.position);
						}
						if (stepSound && !stepSound.isPlaying && sm && sm.qualityLevel < 2) {
							stepSound.Play();
						}
						stepComplete = false;
                    }

            } else {
                grounded = true;
                stepTimer = 0;
                if ( ridingBody != hitData.collider.attachedRigidbody ) {
                    ridingBody = hitData.collider.attachedRigidbody;
                    if ( ridingBody ) {
                        localPlantLocation = ridingBody.transform.InverseTransformPoint(target.position);
                    }
                }else if ( ridingBody ) {
                    localPlantLocation = ridingBody.transform.InverseTransformPoint(target.position);
                }
                if (stepSound && !stepSound.isPlaying && sm && sm.qualityLevel < 2) {
					stepSound.Play();
				}
				stepComplete = false;
			}
        } else {
            target.position = raycastOrigin.position + (raycastOrigin.forward*raycastLength);
            grounded = false;
            ridingBody = null;
        }
    }

    float PeakStepTimer() {
        if (stepTimer > stepDuration/2) {
            // Makes a triangle from 0 up to 1 at mid-step and back to 0. With stepDuration 0.1, a
            // timer of 0.025 or 0.075 gives 0.5. Past the end it goes negative, which callers
            // clamp.
            return ((stepDuration-stepTimer) * 2) / stepDuration;
        }
        return stepTimer * 2 / stepDuration;
    }

    public void Retract() {

		retractTimer = 0;
		// Pushing the timer past the step end sends Solve into the retract blend. With
		// retractTimer at 0, the foot snaps to retractPosition.
		stepTimer = stepDuration*2;
		Solve();
	}

    Vector3 r1v;
    bool skipGains;

    void Solve() {
        // create a leg forward vector
        normal = up.up;

        // calculate the step/retraction progress as a ratio
        float stepAnimation = stepTimer / stepDuration;

        // move the foot towards the target position by stepAnimation ratio
        Vector3 footPosition = Vector3.Lerp(stepStartPosition.position,target.position,stepAnimation);
        // step arcs away from the body
        footPosition += otherUp.up * (Mathf.Clamp01(PeakStepTimer()) * stepAnimationHeight);
        // move the step to be normal offset towards the robot
        footPosition += stepDirection * (Mathf.Clamp01(PeakStepTimer()) * stepKickBackMagnitude);

		// update the normal based on the normal offset change overtime
		footingNormal = Vector3.Lerp(stepStartPosition.up,target.up,stepAnimation);

        // once the step is finished, blend towards the retracted position
        if (stepAnimation > 1) {
            // retractTimer is kept within 0..retractTime, so this ratio is 0..1. At 1 (grounded)
            // the foot stays planted. At 0 it sits at retractPosition.
            float retractAnimation = (retractTimer / retractTime);
            // Retract to the desired step position
            footPosition = Vector3.Lerp(retractPosition.position, footPosition, retractAnimation);
            footingNormal = Vector3.Lerp(normal, footingNormal, retractAnimation);
        }

		// get error
		error = footPosition - shoulder.position;
		// get a normal that points towards one of the other legs
		legPlane = Vector3.Cross(error, normal).normalized;

		// lean into walk
        if ( alignHandWithForearm ) {

			// brute force the hand to go in the footing normal/ otherUp to replicate real like walking
            desiredHandPosition = footPosition + (grounded ? hitData.normal : otherUp.up) * handLength;

        } else {
            // get an offset position to the hand that is away from the normal
            Vector3 forearmLeanDirection = Quaternion.AngleAxis(leanInHand, legPlane) * (normal * handLength);
			desiredHandPosition = footPosition + forearmLeanDirection;
        }

		// Get a hip point in the desired direction, towards the handtarget/footing
		Vector3 desiredHipNormal = desiredHandPosition-shoulder.position;

        // Hip physics if we have a hip
        if (hipLength != 0) {

			Vector3 projectedHipNormal = Vector3.ProjectOnPlane(desiredHipNormal, hipRight.right);
			float projectedHipNormalMagnitude = projectedHipNormal.magnitude;

			// This is the angle whose cosine is hipLength over the distance in the hip plane. For
			// example, a hip of 1 with a distance of 2 gives 60 degrees. Acos needs the distance
			// to be at least hipLength.
			float maxHipAngle = Mathf.Acos(hipLength / projectedHipNormalMagnitude) * Mathf.Rad2Deg;

            // offset the hip position by the normal by rotating it back along the correction axis with a maxHipAngle correction

            r1v = Vector3.Cross(hipRight.forward, desiredHipNormal).normalized;
			// vector used to rotate the hip bone
			r1v = Quaternion.AngleAxis(maxHipAngle, r1v) * desiredHipNormal.normalized * hipLength;
            // Offsets the aim by the rotated hip bone, so the leg is aimed from the hip's end
            // rather than from the pivot.
            desiredHipNormal = desiredHipNormal + r1v;

            // Look in the direction of the hips initial leg pass
            shoulder.LookAt(shoulder.position+desiredHipNormal, normal);

		}

		// Bend arm at elbow, only if the target is within reach of the arm
		float shoulderToElbowLength = (hipPivot.position-elbow.position).magnitude;
		float elbowToHandLength = (elbow.position - hand.position).magnitude;
		float shoulderToHandLength = (hipPivot.position-desiredHandPosition).magnitude;
		// The bend is only solved when the hand is closer than the two segments together.
		// Otherwise the leg points straight at the target.
		if ( elbowToHandLength + shoulderToElbowLength > shoulderToHandLength ) {
			// Law of cosines for the angle at the hip pivot between the upper leg and the line to
			// the hand. With upper 3, lower 4 and reach 5: (16-9-25)/(-2*3*5) = 0.6, and Acos
			// gives about 53 degrees.
			float iArmAngle = (elbowToHandLength*elbowToHandLength-shoulderToElbowLength*shoulderToElbowLength-shoulderToHandLength*shoulderToHandLength)/(-2*shoulderToElbowLength*shoulderToHandLength);
			iArmAngle = Mathf.Acos(iArmAngle);

			// make the shoulder look where the arm wants to go
            shoulder.LookAt(shoulder.position+desiredHipNormal, normal);
			// compensate for the knee bend angle, finding the direction to spin the foot around.
			shoulder.Rotate(solveBias * iArmAngle* Mathf.Rad2Deg, 0, 0, Space.Self);
            elbow.LookAt(desiredHandPosition, normal);
        } else {
            shoulder.LookAt(shoulder.position+desiredHipNormal, normal);
            elbow.LookAt(desiredHandPosition, normal);
        }

		// Look hand at the foot position
		hand.LookAt(footPosition, normal);

		// 3. update some variables for easier gain work
   		rayLength = Vector3.Dot(shoulder.position-target.position, otherUp.up);

	}

	// make the next ApplyGains call reset its derivative state
	public void ResetGains() {
		skipGains = true;
	}

	// gets the difference in units between the desired leg length (target) and the current one, and applies proportional and derivative gains to it
	public float ApplyGains ( float target, float pGain, float dGain ) {

		// PD on shoulder height. For example, target 6 with height 5 gives an error of 1. A
		// previous error of 1.5 gives a delta of -0.5. With P 0.1 and D 1.4 that is 0.1 - 0.7 =
		// -0.6.
		float error = target - rayLength;

		// reset the delta if we missed it last fixedupdate
		if ( skipGains ) {
			// After a reset, delta is 0, so the first output has no derivative kick.
			skipGains = false;
			rayLengthDelta = error;
		}

		// get full delta from last fixedupdate
		float delta = error - rayLengthDelta;

		// apply it to the total pid state
		rayLengthDelta = error;

		return Mathf.Clamp(error * pGain + delta * dGain, -maxBalancingForce, maxBalancingForce);
	}

    // if the step timer is less than the step duration, return stepping
	public bool IsStepping() {
		return stepTimer < stepDuration;
	}
}
