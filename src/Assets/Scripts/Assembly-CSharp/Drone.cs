/*
 * Moves, fires and detonates one drone of a DroneSwarm, which supplies its target, sub-target,
 * target type and deploy point. DeployOnTarget or SyncDeploy starts a new life by setting normal
 * and the offset position. Each Update then runs the movement style, which sets desiredPosition
 * and movementDirection. PositionDrone adds the offset to an anchor, applies ground sticking,
 * bobbing and the launch blend, then moves and turns the transform. normal also sets each drone's
 * orbit axis, bob phase and amplitude, and dive phase. Firing, collision checks and detonation run
 * only on a client with authority over the owning ship.
 */
using System;
using UnityEngine;

public class Drone : MonoBehaviour
{
	public enum DroneMovementStyle
	{
		circle,
		charge,
		circleAbove,
		circleAndDive,
		nothing,
		circleAboveAndDive
	}

	[SerializeField]
	public float timeBetweenAttacks = 5f;

	public DroneSwarm ds;

	public shipManager sm;

	public int index;

	public shipPart sp;

	private float timeAlive;

	public float attackTimer;

	[SerializeField]
	private DroneMovementStyle droneMovementStyle;

	public Vector3 position = Vector3.zero;

	private Vector3 startPosition = Vector3.zero;

	private Vector3 deployLocation = Vector3.zero;

	public Vector3 normal;

	private Vector3 movementDirection;

	private Vector3 desiredPosition = Vector3.zero;

	[SerializeField]
	private float rotationSpeed = 20f;

	[SerializeField]
	private float lookRotationSpeed = 10f;

	[SerializeField]
	private float translationSpeed = 20f;

	[SerializeField]
	private float extraOrbitRadius;

	[SerializeField]
	private bool stickToGround;

	[SerializeField]
	private bool bob;

	[SerializeField]
	private float bobFrequencyMin = 0.25f;

	[SerializeField]
	private float bobFrequencyMax = 0.5f;

	[SerializeField]
	private float bobAmplitudeMin = 2f;

	[SerializeField]
	private float bobAmplitudeMax = 4f;

	[SerializeField]
	private float moveStraightTime = 1f;

	[SerializeField]
	private float detonationRadius = 1f;

	[SerializeField]
	private float armingTime = 0.25f;

	/// <summary>
	/// Squared distance, so a drone farther than 600 units from its ship detonates.
	/// </summary>
	private float maxRangeSquared = 360000f;

	[SerializeField]
	private bool followSubtarget;

	private Vector3 deployDirection;

	private bool localPlayerHasAuthority;

	private Ray r;

	private uint checkTimer;

	/// <summary>
	/// Reverse checks run on every tenth FixedUpdate.
	/// </summary>
	private uint checkFrequency = 10u;

	private int checkLayer = 2305;

	private Vector3 lastCheckedPosition = Vector3.zero;

	private float distanceTraveled;

	[SerializeField]
	private Vector3 detonationBounds;

	/// <summary>
	/// Detonate runs once per life: it stores currentLife here, and each deploy increments
	/// currentLife to re-arm it.
	/// </summary>
	private uint lastEndedLife;

	private uint currentLife = 1u;

	[SerializeField]
	private bool returnHomeWithoutTarget;

	/// <summary>
	/// Offset from the swarm to this drone in world orientation. It is taken in Awake, while the
	/// drone is still parented to the swarm.
	/// </summary>
	private Vector3 homeOffset;

	[SerializeField]
	private bool hideFromAirborne;

	[SerializeField]
	private bool detonateWithoutTarget = true;

	[SerializeField]
	private bool explodeOnDeath;

	/// <summary>
	/// Squared distance, so detonation effects spawn only within 1600 units of the local player.
	/// </summary>
	private float maxEffectRange = 2560000f;

	[SerializeField]
	private ParticleSystem firingPS;

	[SerializeField]
	private Transform firingPoint;

	[SerializeField]
	private Transform beamTransform;

	[SerializeField]
	private Transform hitPS;

	[SerializeField]
	private GameObject detonationPS;

	[SerializeField]
	private AudioSource firingAudioSource;

	[SerializeField]
	private bool laserBeam = true;

	[SerializeField]
	private float attackRange = 30f;

	[SerializeField]
	private int attackDamage = 50;

	[SerializeField]
	private int attackPentration = 10;

	private int attackLayer = 1074399489;

	[SerializeField]
	private bool canSwim;

	private GameObject lastExplosion;

	private float lastExplosionTime;

	private int recentReverses;

	[SerializeField]
	private bool canReverse;

	[SerializeField]
	private bool explodeOnCollision = true;

	[SerializeField]
	private bool checkForCollisions = true;

	private float collisionCheckTimer;

	[SerializeField]
	private AnimationCurve diveCurve;

	/// <summary>
	/// Ranges from 0 to 1 and rises while the target is more than 30 units above terrain. It pushes
	/// bobbing to its lowest point and holds the dive factor at 1.
	/// </summary>
	private float hiddenness;

	private Vector3 targetPosition;

	private Quaternion lastRotation = Quaternion.identity;

	private GameObject target => ds.target;

	private shipPart subTarget => ds.subTarget;

	private void Awake()
	{
		sp.SubscribeDisable(DisableEffects);
		sp.syncState += SyncState;
		sp.initialize += GetShipManager;
		homeOffset = ds.transform.rotation * base.transform.localPosition;
		CellManager.cellManager.CellShiftEventHandler += OnCellShift;
	}

	private void GetShipManager()
	{
		sm = sp.sm;
	}

	private void Start()
	{
		if (firingPS)
		{
			firingPS.transform.parent = null;
		}
		// Detaching lets the drone move in world space on its own. The firing effect is detached
		// too, so OnDestroy destroys it explicitly.
		base.transform.parent = null;
	}

	private void Update()
	{
		localPlayerHasAuthority = sm.HasAuthority() & sm.isClient;
		// A drone keeps running while it has a target, when it is set to survive without one, or
		// when its style is nothing. Otherwise the authoritative client detonates it.
		if (target || !detonateWithoutTarget || droneMovementStyle == DroneMovementStyle.nothing)
		{
			timeAlive += GMData.GMDataScript.matchTimeDelta;
			if (localPlayerHasAuthority)
			{
				// With an invalid target, a drone set to detonate without one blows up, and any
				// other drone just keeps moving.
				if (!ds.IsTargetStillValid())
				{
					if (detonateWithoutTarget)
					{
						Detonate();
					}
				}
				else if (sm.isClient)
				{
					ManageOffense();
				}
				// Compares local positions of drone and ship. For example, 700 units apart gives
				// 490000, above 360000, so the drone detonates if detonateWithoutTarget is set.
				if ((base.transform.localPosition - sm.transform.localPosition).sqrMagnitude > maxRangeSquared && detonateWithoutTarget)
				{
					Detonate();
				}
			}
			// Movement runs whether or not this client has authority.
			ManageMovement();
		}
		else if (localPlayerHasAuthority && detonateWithoutTarget)
		{
			Detonate();
		}
	}

	private void FixedUpdate()
	{
		CheckForCollisions();
	}

	private void OnDestroy()
	{
		if (firingPS)
		{
			UnityEngine.Object.Destroy(firingPS.gameObject);
		}
		if (CellManager.cellManager)
		{
			CellManager.cellManager.CellShiftEventHandler -= OnCellShift;
		}
	}

	/// <summary>
	/// Moves the stored world launch point with the world origin, so straight-line flight continues
	/// from the same spot. Offsets relative to the target need no shift.
	/// </summary>
	private void OnCellShift(Vector3 shift)
	{
		deployLocation += shift;
	}

	private void ManageMovement(bool snap = false)
	{
		switch (droneMovementStyle)
		{
		case DroneMovementStyle.circle:
			CircleTarget();
			break;
		case DroneMovementStyle.charge:
			ChargeTarget();
			break;
		case DroneMovementStyle.circleAbove:
			CircleAboveTarget();
			break;
		case DroneMovementStyle.circleAboveAndDive:
			CircleAboveAndDiveTarget();
			break;
		case DroneMovementStyle.circleAndDive:
			CircleAndDiveTarget();
			break;
		case DroneMovementStyle.nothing:
			DoNothing();
			break;
		}
		// Orbit styles set movementDirection to desiredPosition minus position, so this lands
		// position exactly on desiredPosition. For example, position (1,0,0) and desired (0,1,0)
		// give direction (-1,1,0) and new position (0,1,0).
		position += movementDirection;
		PositionDrone(snap);
	}

	private void SyncState(shipPart.BuildableSyncMessage syncMessage)
	{
		if (base.gameObject.activeSelf)
		{
			ushort partNum = sp.partNum;
			if (ds.targetType == DroneSwarm.DroneSwarmTargetType.nothing)
			{
				// Floats are sent as their raw bits via BitConverter. A swarm with target type
				// nothing sends the world launch point, others send the starting offset, and
				// entries 28 to 30 always carry normal.
				syncMessage.AddEntry(partNum, 25, BitConverter.ToUInt32(BitConverter.GetBytes(deployLocation.x), 0));
				syncMessage.AddEntry(partNum, 26, BitConverter.ToUInt32(BitConverter.GetBytes(deployLocation.y), 0));
				syncMessage.AddEntry(partNum, 27, BitConverter.ToUInt32(BitConverter.GetBytes(deployLocation.z), 0));
			}
			else
			{
				syncMessage.AddEntry(partNum, 25, BitConverter.ToUInt32(BitConverter.GetBytes(startPosition.x), 0));
				syncMessage.AddEntry(partNum, 26, BitConverter.ToUInt32(BitConverter.GetBytes(startPosition.y), 0));
				syncMessage.AddEntry(partNum, 27, BitConverter.ToUInt32(BitConverter.GetBytes(startPosition.z), 0));
			}
			syncMessage.AddEntry(partNum, 28, BitConverter.ToUInt32(BitConverter.GetBytes(normal.x), 0));
			syncMessage.AddEntry(partNum, 29, BitConverter.ToUInt32(BitConverter.GetBytes(normal.y), 0));
			syncMessage.AddEntry(partNum, 30, BitConverter.ToUInt32(BitConverter.GetBytes(normal.z), 0));
		}
	}

	private void CheckForCollisions()
	{
		if (!localPlayerHasAuthority)
		{
			return;
		}
		Vector3 localPosition = base.transform.localPosition;
		if (canReverse)
		{
			// With checkFrequency 10, the cast runs on ticks 10, 20, 30 and so on.
			checkTimer++;
			if (checkTimer % checkFrequency == 0)
			{
				r.origin = localPosition;
				r.direction = movementDirection.normalized;
				RaycastHit hitInfo = default(RaycastHit);
				// An obstacle is a blocker within 3 units along the heading. For a drone that
				// cannot swim, a point 8 units ahead lower than 3 units above base sea level also
				// counts.
				if (Physics.SphereCast(r, 1f, out hitInfo, 3f, checkLayer) || (!canSwim && (localPosition + r.direction * 8f).y < GMData.GMDataScript.GetBaseSeaLevel() + 3f))
				{
					recentReverses++;
					// Up to three consecutive obstacle hits reverse the orbit, and the fourth
					// detonates. Any clear check resets the count.
					if (recentReverses < 4)
					{
						Reverse();
						// The reversal is applied locally first and then sent through the local
						// player's commands.
						playercontrol.localPC.cmds.CmdReverseDrone(sm.gameObject, sp.partNum);
					}
					else
					{
						Detonate();
					}
				}
				else
				{
					recentReverses = 0;
				}
			}
		}
		if (!checkForCollisions)
		{
			return;
		}
		distanceTraveled += Vector3.Distance(lastCheckedPosition, localPosition);
		collisionCheckTimer += Time.fixedDeltaTime;
		// The box test runs once the drone has moved more than detonationRadius since the last
		// test, or after 0.2 seconds. With detonationRadius 1, a drone covering 2 units per
		// physics step is tested every step.
		if (distanceTraveled > detonationRadius || collisionCheckTimer > 0.2f)
		{
			collisionCheckTimer = 0f;
			if (Physics.CheckBox(localPosition, detonationBounds, base.transform.localRotation, checkLayer))
			{
				// With explodeOnCollision set, Detonate destroys the drone. Otherwise Explode
				// deals area damage while the drone keeps flying.
				if (explodeOnCollision)
				{
					Detonate();
				}
				else
				{
					Explode();
				}
			}
			distanceTraveled = 0f;
		}
		lastCheckedPosition = localPosition;
	}

	public void CollisionDetonate()
	{
		if (localPlayerHasAuthority)
		{
			if (explodeOnCollision)
			{
				Detonate();
			}
			else
			{
				Explode();
			}
		}
	}

	public void Reverse()
	{
		// Flipping normal reverses the orbit axis, and for circleAbove styles the sign of
		// normal.x, so the drone circles the other way.
		normal *= -1f;
	}

	public void Detonate()
	{
		if (lastEndedLife == currentLife)
		{
			return;
		}
		lastEndedLife = currentLife;
		// Damage of hp plus 10 with penetration 100 exceeds the part's own hit points.
		damageManager.ClientDamage(base.transform, sp.hp + 10, 100, sm.isAI);
		// The area blast happens only after the drone has lived past armingTime, so a drone
		// destroyed right after launch deals no blast.
		if (explodeOnDeath && timeAlive > armingTime)
		{
			// Damage scales with the ship's dmgBuff. For example, attackDamage 50 and dmgBuff 1.5
			// give 75.
			shipPart hitPart = damageManager.Explosion(base.transform.localPosition, attackRange, (int)((float)sm.dmgBuff * (float)attackDamage), attackPentration, false);
			// The effect most recently spawned by DetonateEffects is parented to the hit part
			// unless that part is standalone, so it follows the struck ship.
			if (lastExplosion && hitPart && !hitPart.standalone)
			{
				lastExplosion.transform.SetParent(hitPart.transform, worldPositionStays: true);
			}
		}
	}

	public void Explode()
	{
		// Throttled to one blast per 0.15 seconds of the drone's life, since non-fatal collisions
		// can call this repeatedly.
		if (explodeOnDeath && timeAlive - lastExplosionTime > 0.15f)
		{
			DetonateEffects();
			lastExplosionTime = timeAlive;
			shipPart hitPart = damageManager.Explosion(base.transform.localPosition, attackRange, (int)((float)sm.dmgBuff * (float)attackDamage), attackPentration, false, sp);
			if (lastExplosion && hitPart && !hitPart.standalone)
			{
				lastExplosion.transform.SetParent(hitPart.transform, worldPositionStays: true);
			}
		}
	}

	public void CleanUp()
	{
		if (base.gameObject.activeSelf)
		{
			base.gameObject.SetActive(value: false);
			if (sm)
			{
				DetonateEffects();
			}
		}
		// Destruction is delayed 5 seconds. An already inactive drone is just scheduled for
		// destruction, with no effect.
		UnityEngine.Object.Destroy(base.gameObject, 5f);
	}

	private void DisableEffects()
	{
		DetonateEffects();
		// Disabling this part also calls Undeploy on the swarm.
		ds.Undeploy();
	}

	private void DetonateEffects()
	{
		lastExplosion = null;
		// Effects spawn only on clients with a local player within 1600 units. Otherwise
		// lastExplosion stays null and later parenting is skipped.
		if (sm && sm.isClient && playercontrol.localPC && (base.transform.localPosition - playercontrol.localPC.transform.position).sqrMagnitude < maxEffectRange)
		{
			lastExplosion = UnityEngine.Object.Instantiate(detonationPS, base.transform.localPosition, Quaternion.identity);
			UnityEngine.Object.Destroy(lastExplosion, 5f);
		}
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.red;
		Gizmos.DrawLine(base.transform.localPosition, base.transform.localPosition + movementDirection.normalized * 5f);
		Gizmos.DrawSphere(targetPosition, 5f);
	}

	private void CircleTarget()
	{
		Vector3 orbitOffset;
		if (ds.targetShip)
		{
			// startPosition is the deploy offset, so the orbit radius is 0.7 of the target ship's
			// berth plus extraOrbitRadius. With no target ship, the drone's own ship's berth is
			// used.
			orbitOffset = startPosition * (ds.targetShip.sProps.berth * 0.7f + extraOrbitRadius);
		}
		else
		{
			orbitOffset = startPosition * (sm.sProps.berth * 0.7f + extraOrbitRadius);
		}
		// The angle comes from shared match time, so every client computes the same point. With
		// rotationSpeed 20, one orbit takes 18 seconds.
		desiredPosition = Quaternion.AngleAxis(GMData.GMDataScript.matchTime * rotationSpeed, normal) * orbitOffset;
		movementDirection = desiredPosition - position;
	}

	private void CircleAboveTarget()
	{
		Vector3 orbitOffset;
		if (ds.targetShip)
		{
			orbitOffset = startPosition * (ds.targetShip.sProps.berth * 0.7f + extraOrbitRadius);
		}
		else
		{
			orbitOffset = startPosition * (sm.sProps.berth * 0.7f + extraOrbitRadius);
		}
		// The axis is world up or down by the sign of normal.x, so drones of one swarm split
		// between both directions around a vertical axis.
		desiredPosition = Quaternion.AngleAxis(GMData.GMDataScript.matchTime * rotationSpeed, Vector3.up * Mathf.Sign(normal.x)) * orbitOffset;
		movementDirection = desiredPosition - position;
	}

	private void CircleAboveAndDiveTarget()
	{
		Vector3 orbitOffset;
		if (ds.targetShip)
		{
			orbitOffset = startPosition * (ds.targetShip.sProps.berth * 0.7f + extraOrbitRadius);
		}
		else
		{
			orbitOffset = startPosition * (sm.sProps.berth * 0.7f + extraOrbitRadius);
		}
		float dive = GetDive();
		// The dive factor scales the orbit radius, pulling the drone toward the anchor while the
		// curve is below 1.
		desiredPosition = Quaternion.AngleAxis(GMData.GMDataScript.matchTime * rotationSpeed, Vector3.up * Mathf.Sign(normal.x)) * orbitOffset * dive;
		movementDirection = desiredPosition - position;
	}

	private float GetDive()
	{
		// Adding 20 times normal.z offsets each drone's place on the curve. As hiddenness nears 1,
		// the result is held at 1, meaning no dive.
		return Mathf.Lerp(diveCurve.Evaluate(GMData.GMDataScript.matchTime + 20f * normal.z), 1f, hiddenness);
	}

	private void ChargeTarget()
	{
		// Moves the offset onto the sub-target's position relative to the target root. With no
		// sub-target, the offset stays where it is.
		movementDirection = (subTarget ? target.transform.localRotation * subTarget.transform.localPosition - position : Vector3.zero);
		desiredPosition = position;
	}

	private float Bob()
	{
		// The lerped value divides match time, so larger values slow the bob. |normal.x| picks
		// that value per drone, and 2π times normal.z sets the phase.
		float bobOffset = Mathf.Sin(GMData.GMDataScript.matchTime / Mathf.Lerp(bobFrequencyMin, bobFrequencyMax, Mathf.Abs(normal.x)) + Mathf.PI * 2f * normal.z);
		if (hideFromAirborne)
		{
			if (GetTargetHeightAboveTerrain() > 30f)
			{
				hiddenness += Time.deltaTime;
			}
			else
			{
				hiddenness -= Time.deltaTime;
			}
			hiddenness = Mathf.Clamp01(hiddenness);
			// At hiddenness 1 the bob sits at -1, its lowest point, before amplitude scaling.
			bobOffset = Mathf.Lerp(bobOffset, -1f, hiddenness);
		}
		bobOffset *= Mathf.Lerp(bobAmplitudeMin, bobAmplitudeMax, Mathf.Abs(normal.y));
		switch (droneMovementStyle)
		{
		case DroneMovementStyle.circleAndDive:
			bobOffset *= Mathf.Abs(GetDive());
			break;
		case DroneMovementStyle.circleAboveAndDive:
			bobOffset *= Mathf.Abs(GetDive());
			break;
		}
		// Fades bobbing in: zero for the first 0.5 seconds of life and full from 1.5 seconds. At 1
		// second it is halved.
		bobOffset *= Mathf.Clamp01(timeAlive - 0.5f);
		return bobOffset;
	}

	private void StickToGround()
	{
		Vector2Int cellOfPosition = CellManager.cellManager.GetCellOfPosition(targetPosition);
		CellData cellDataSafe = CellManager.cellManager.GetCellDataSafe(cellOfPosition);
		if (!cellDataSafe || !cellDataSafe.terrain)
		{
			return;
		}
		float groundHeight = cellDataSafe.terrain.SampleHeight(targetPosition) + cellDataSafe.terrain.transform.position.y;
		// Pulls the goal height toward the terrain by |dive|. Cells without data or terrain leave
		// it unchanged.
		targetPosition.y = Mathf.Lerp(targetPosition.y, groundHeight, Mathf.Abs(GetDive()));
	}

	private float GetTargetHeightAboveTerrain()
	{
		Vector3 referencePosition = (target ? target.transform.position : sm.transform.position);
		Vector2Int cellOfPosition = CellManager.cellManager.GetCellOfPosition(referencePosition);
		CellData cellDataSafe = CellManager.cellManager.GetCellDataSafe(cellOfPosition);
		if (!cellDataSafe || !cellDataSafe.terrain)
		{
			// Without terrain, the raw world height is returned.
			return referencePosition.y;
		}
		float groundHeight = cellDataSafe.terrain.SampleHeight(referencePosition) + cellDataSafe.terrain.transform.position.y;
		return referencePosition.y - groundHeight;
	}

	private void CircleAndDiveTarget()
	{
		Vector3 orbitOffset;
		if (ds.targetShip)
		{
			orbitOffset = startPosition * (ds.targetShip.sProps.berth * 0.7f + extraOrbitRadius);
		}
		else
		{
			orbitOffset = startPosition * (sm.sProps.berth * 0.7f + extraOrbitRadius);
		}
		desiredPosition = Quaternion.AngleAxis(GMData.GMDataScript.matchTime * rotationSpeed, normal) * orbitOffset * GetDive();
		movementDirection = desiredPosition - position;
	}

	private void DoNothing()
	{
	}

	private void ManageOffense()
	{
		if (!laserBeam)
		{
			return;
		}
		// The timer keeps any overshoot after Fire subtracts the interval. Deploy sets it to -5,
		// so with the default interval of 5 the first shot comes after about 10 seconds.
		if (attackTimer > timeBetweenAttacks)
		{
			Fire();
		}
		else
		{
			attackTimer += Time.deltaTime;
		}
	}

	private void Fire()
	{
		attackTimer -= timeBetweenAttacks;
		r.origin = firingPoint.position;
		r.direction = firingPoint.forward;
		RaycastHit hitInfo;
		bool didHit = Physics.Raycast(r, out hitInfo, attackRange, attackLayer, QueryTriggerInteraction.Collide);
		firingPS.transform.rotation = firingPoint.rotation;
		firingPS.transform.position = r.origin;
		hitPS.position = hitInfo.point;
		// Beam length is the hit distance, or the full attackRange on a miss.
		beamTransform.localScale = new Vector3(didHit ? hitInfo.distance : attackRange, 0.15f, 0.15f);
		firingPS.Play();
		// Audio plays only when there is no target ship or its qualityLevel is below 1.
		if (!ds.targetShip || ds.targetShip.qualityLevel < 1)
		{
			firingAudioSource.Play();
		}
		if (didHit)
		{
			// Damage is applied locally, then the hit point, or the beam end on a miss, is sent
			// through CmdFireDrone.
			damageManager.ClientDamage(hitInfo.collider.transform, (int)(attackDamage * sm.dmgBuff), attackPentration, sm.isAI);
			playercontrol.localPC.cmds.CmdFireDrone(sm.gameObject, ds.sp.partNum, index, hitInfo.point);
		}
		else
		{
			playercontrol.localPC.cmds.CmdFireDrone(sm.gameObject, ds.sp.partNum, index, r.origin + r.direction * attackRange);
		}
	}

	public void FireEffects(Vector3 hitPoint)
	{
		// Visuals are skipped entirely when the target ship's qualityLevel is 2 or more. Audio
		// needs it below 1.
		if (!ds.targetShip || ds.targetShip.qualityLevel < 2)
		{
			Vector3 beam = hitPoint - firingPoint.position;
			float beamLength = beam.magnitude;
			firingPS.transform.forward = beam;
			firingPS.transform.position = firingPoint.position;
			hitPS.position = hitPoint;
			beamTransform.localScale = new Vector3(beamLength, 0.15f, 0.15f);
			firingPS.Play();
			if (!ds.targetShip || ds.targetShip.qualityLevel < 1)
			{
				firingAudioSource.Play();
			}
		}
	}

	public void DeployOnTarget(Vector3 n)
	{
		sp.alive = false;
		sp.Rebuild();
		// Incrementing currentLife re-arms Detonate for this new life.
		currentLife++;
		timeAlive = 0f;
		lastExplosionTime = 0f;
		deployDirection = ds.deployPoint.forward;
		attackTimer = -5f;
		recentReverses = 0;
		normal = n;
		switch (ds.targetType)
		{
		case DroneSwarm.DroneSwarmTargetType.ships:
			// Swizzling normal to (y, z, x) gives the start offset. Against airmen it is scaled by
			// 20, and against ships the orbit methods scale it later by berth.
			position = new Vector3(normal.y, normal.z, normal.x);
			break;
		case DroneSwarm.DroneSwarmTargetType.airmen:
			position = new Vector3(normal.y, normal.z, normal.x) * 20f;
			break;
		default:
			position = Vector3.zero;
			break;
		}
		if (droneMovementStyle == DroneMovementStyle.circleAbove || droneMovementStyle == DroneMovementStyle.circleAboveAndDive)
		{
			// For circleAbove styles, y becomes |y| + 1, keeping the start above the target. For
			// example, y of -0.4 becomes 1.4.
			position.y *= Mathf.Sign(position.y);
			position.y += 1f;
		}
		startPosition = (desiredPosition = position);
		deployLocation = ds.deployPoint.position;
		ManageMovement(snap: true);
	}

	public void SyncDeploy()
	{
		ds.SyncDeploy();
		sp.alive = false;
		sp.Rebuild();
		currentLife++;
		// Starting at moveStraightTime skips the launch blend in PositionDrone.
		timeAlive = moveStraightTime;
		recentReverses = 0;
		switch (ds.targetType)
		{
		case DroneSwarm.DroneSwarmTargetType.ships:
			position = new Vector3(normal.y, normal.z, normal.x);
			break;
		case DroneSwarm.DroneSwarmTargetType.airmen:
			position = new Vector3(normal.y, normal.z, normal.x) * 20f;
			break;
		case DroneSwarm.DroneSwarmTargetType.nothing:
			// For target type nothing, the value currently in position is passed through
			// ApplyCellShift and kept as the launch point, and the offset is cleared.
			position = commands.cmds.ApplyCellShift(position);
			deployLocation = position;
			position = Vector3.zero;
			break;
		default:
			position = Vector3.zero;
			break;
		}
		if (droneMovementStyle == DroneMovementStyle.circleAbove || droneMovementStyle == DroneMovementStyle.circleAboveAndDive)
		{
			position.y *= Mathf.Sign(position.y);
			position.y += 1f;
		}
		startPosition = (desiredPosition = position);
		ManageMovement(snap: true);
	}

	private void PositionDrone(bool snap = false)
	{
		if (followSubtarget && subTarget)
		{
			targetPosition = subTarget.transform.position;
		}
		else if (target)
		{
			targetPosition = target.transform.position;
		}
		else if (returnHomeWithoutTarget)
		{
			targetPosition = ds.transform.position + homeOffset;
		}
		else
		{
			// Without any anchor, the drone flies straight from the launch point, covering up to
			// translationSpeed units over moveStraightTime and then holding there.
			targetPosition = deployLocation + deployDirection * (translationSpeed * Mathf.Clamp01(timeAlive / moveStraightTime));
		}
		targetPosition += position;
		if (stickToGround)
		{
			StickToGround();
		}
		if (bob)
		{
			targetPosition.y += Bob();
		}
		if (timeAlive < moveStraightTime)
		{
			// During launch, the goal blends from a straight-line path to the real goal. With
			// moveStraightTime 1, timeAlive 0.5 and translationSpeed 20, it lies halfway between
			// the point 10 units out along deployDirection and the goal.
			targetPosition = Vector3.Lerp(deployLocation + deployDirection * (timeAlive * translationSpeed), targetPosition, timeAlive / moveStraightTime);
		}
		Vector3 offset = targetPosition - base.transform.localPosition;
		if (snap)
		{
			base.transform.localPosition += offset;
			lastCheckedPosition = base.transform.localPosition;
		}
		else
		{
			// Moves at most translationSpeed per unit of match time toward the goal. Snap jumps
			// there at once and resets lastCheckedPosition, so the jump does not count as
			// collision travel.
			base.transform.localPosition = Vector3.MoveTowards(base.transform.localPosition, base.transform.localPosition + offset, GMData.GMDataScript.matchTimeDelta * translationSpeed);
		}
		if (subTarget)
		{
			base.transform.LookAt(subTarget.transform.TransformPoint(subTarget.props.COMOff));
			// LookAt sets the full facing, then lerping from lastRotation by deltaTime times
			// lookRotationSpeed smooths the turn.
			base.transform.localRotation = Quaternion.Lerp(lastRotation, base.transform.localRotation, Time.deltaTime * lookRotationSpeed);
		}
		else if (target)
		{
			base.transform.LookAt(target.transform.position);
			base.transform.localRotation = Quaternion.Lerp(lastRotation, base.transform.localRotation, Time.deltaTime * lookRotationSpeed);
		}
		else
		{
			// With no target, the rotation is pulled toward identity.
			base.transform.localRotation = Quaternion.Lerp(Quaternion.identity, base.transform.localRotation, Time.deltaTime * lookRotationSpeed);
		}
		lastRotation = base.transform.localRotation;
	}

	public void SnapToPosition()
	{
		// Needs a target, and places the drone at target plus offset at once.
		base.transform.localPosition = target.transform.position + position;
		if (subTarget)
		{
			base.transform.LookAt(subTarget.transform.TransformPoint(subTarget.props.COMOff) + base.transform.forward);
		}
		else
		{
			base.transform.LookAt(target.transform.position + base.transform.forward);
		}
	}
}
