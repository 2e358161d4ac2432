/*
 * Drives a sea-creature AI ship. Each frame that the AI runs, it picks the strongest enemy near
 * its home cell, rolls a tactic on a timer, and places a steering target object for that tactic.
 * It then turns that target into a desired velocity, a vertical acceleration and a torque, which
 * FixedUpdate applies to the shared Rigidbody. It works either attached to a shipManager, hooked
 * in through the shipPart initialize event, or standalone with its own Rigidbody. Destroying
 * listed vital parts lowers hp and swim power; at zero hp it stops steering, floats upright, and
 * the server removes the ship after a delay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class WormManager : MonoBehaviour {
    [SerializeField] private float mass = 30000;
    /// <summary>
    /// Handed to the shipManager as bonusInertia once the ship finalizes; mass is only used when no
    /// shipManager is present.
    /// </summary>
    [SerializeField] private Vector3 momentOfIntertia = new Vector3(184386, 239557, 233250);

    [SerializeField] private Rigidbody rb;
    [SerializeField] private shipPart sp;
    private shipManager sm;

    /// <summary>
    /// Scales the speed target in TrackTransform; each destroyed vital subtracts its
    /// destroyEffectMagnitude1, so losing vitals slows the worm.
    /// </summary>
    [SerializeField] private float tailSpeed = 1;
    [SerializeField] private float swimSpeed = 15;
    [SerializeField] private float turnSpeed = 10;
    /// <summary>
    /// Largest rotation, in degrees, requested toward the target in one TrackTransform pass.
    /// </summary>
    [SerializeField] private float maxTurn = 45;
    /// <summary>
    /// turnSlowBuffer fades torque within that many degrees of the target heading;
    /// positionSlowBuffer and angleErrorSpeedSlow lower the speed target when the worm is close or
    /// misaligned.
    /// </summary>
    [SerializeField] private float turnSlowBuffer = 10;
    [SerializeField] private float positionSlowBuffer = 10;
    [SerializeField] private float angleErrorSpeedSlow = 90;
    /// <summary>
    /// Depth below sea level above which the worm is pulled down; it is also the highest point at
    /// which targets are placed.
    /// </summary>
    [SerializeField] private float depthGravityStart = 5;
    [SerializeField] private float gravity = -10;
    private float speed; //The desired swim speed along the facing direction.

    /// <summary>
    /// Steering target: ExecuteTactics places it and TrackTransform swims toward it.
    /// </summary>
    [SerializeField] private Transform desiredTransform;
    /// <summary>
    /// swimMovement is the desired velocity along the facing; movement carries only the vertical
    /// acceleration.
    /// </summary>
    private Vector3 swimMovement = Vector3.zero;
    private Vector3 movement = Vector3.zero;

    [SerializeField] private float targetingClock = 20;
    [SerializeField] private float timeBetweenTargeting = 30;
    /// <summary>
    /// 600 squared, compared against horizontal distance from the home cell.
    /// </summary>
    [SerializeField] private float maxRangeSquared = 360000f;
    private shipManager targetShip;

    private float tacticsClock = 20;
    [SerializeField] private float timeBetweenTactics = 30;
    [SerializeField] private SharkTactic tactic = SharkTactic.circle;
    [SerializeField] private SharkTactic[] combatTactics;
    [SerializeField] private SharkTacticModifier[] combatTacticModifiers;
    [SerializeField] private SharkTacticModifier tacticModifier;
    private bool insideRange = false; //Used for "Pass" tactic
    private bool tooFarAway = false; //Used to determine max range of items on the diveWhenDistant combat modifier

    [SerializeField] private ShipVital[] vitals;
    [SerializeField] private float forcePower = 0.01f;
    [SerializeField] private int specialType = 2;
    /// <summary>
    /// A breakable part of the creature and what its loss costs: hp, tail speed and angular drag,
    /// plus optional resources and quest progress.
    /// </summary>
    [System.Serializable]
    private class ShipVital {
        public shipPart part;
        public GameObject setActiveWhenDestroyed;
        public int damageWhenDestroyed = 1;
        public float destroyEffectMagnitude1;
        public float destroyEffectMagnitude2;

        public bool destructionRewards = true;
        public cubeProps.PartCost destructionReward = new cubeProps.PartCost();
        public QuestManager.Challenge destructionChallenge = QuestManager.Challenge.none;

    }

    [SerializeField] private int hp = 5;
    private int maxHP;

    [SerializeField] private AudioSource huffAudSrc;

    private enum SharkTactic {
        charge,
        pass,
        circle
    }
    /// <summary>
    /// Values 1 and 2 act as separate bits, so DetermineTactics can OR two picks into one combined
    /// modifier and ExecuteTactics can test each with a mask.
    /// </summary>
    private enum SharkTacticModifier
    {
        none,
        diveWhenDistant,
        wiggle
    }
    private void Awake()
    {
        // All setup that needs the shipManager waits for the part's initialize event.
        sp.initialize += Initialize;
        maxHP = hp;
    }
     
    private void Initialize() {
        sm = sp.sm;
        // Physics settings are applied at finalize, after the ship is assembled.
        sm.SubscribeFinalize(SetCollisionType);
        rb = sm.rb;
        // Vertical gravity is replaced by the worm's own depth-based acceleration in
        // TrackTransform.
        sm.gravityForce.y = 0;
        foreach(ShipVital sv in vitals) {
            // Each lambda captures its own ShipVital, so disabling a part applies that vital's
            // losses; no rebuild handler is given.
            sv.part.SubscribeDisableRebuild(() => DestroyVital(sv), null);
        }
        sm.special = specialType;
    }


    private void SetCollisionType() {
        rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
        sm.bonusInertia = momentOfIntertia;
        rb.useGravity = false;
        rb.drag = 1;
        rb.angularDrag = 1;
    }

    private Vector3 homeCellPosition = Vector3.zero;
    private Vector3 totalMove = Vector3.zero;
    private Vector3 newPosition = Vector3.zero;
    private Vector3 turnForce = Vector3.zero;
    // Start is called before the first frame update
    void Start()
    {
        desiredTransform = new GameObject("Shark Target").transform;
        tacticsClock = timeBetweenTactics - 1; //Make sure it switches tactics on the first frame
        targetingClock = timeBetweenTargeting - 1; //Make sure it targets on the first frame.
        // Standalone case: without a shipManager, the worm builds its own Rigidbody and
        // CellTransform.
        if (!sm) {

            rb = gameObject.AddComponent<Rigidbody>();

            gameObject.AddComponent<CellTransform>();

            rb.mass = mass;
            rb.useGravity = false;
            rb.drag = 1;
            rb.angularDrag = 1;
        }

        if (sm) sm.GetComponent<syncPos>().kp = 1;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        // Only the server registers its spawn cell for AI defense, deferring until the ship is
        // finalized, then tells clients which cell is defended.
        if (sm && sm.isServer) {
            Vector2Int defendedCell = CellManager.cellManager.GetCellOfPosition(transform.position); 
            if (sm.IsDone()) {
                AutoPilot.AIDefendCell(sm, defendedCell);
            } else {
                sm.SubscribeFinalize(() => AutoPilot.AIDefendCell(sm, defendedCell));
            }
            commands.cmds.RpcSyncCellDefense(sm.gameObject, defendedCell.x, defendedCell.y);
        }
    }

	private void FixedUpdate()
	{
		if (!destroyed) {
            // Closes the fraction forcePower of the gap between current and desired velocity each
            // physics step; at 0.01, a 10 unit shortfall adds 0.1. Skipped once destroyed, so the
            // wreck drifts.
            rb.AddForce((totalMove - rb.velocity) * forcePower, ForceMode.VelocityChange);
        }

        // movement holds only the vertical depth acceleration.
        rb.AddForce(movement, ForceMode.Acceleration);
        rb.AddTorque(turnForce * rb.mass);
	}

	// Update is called once per frame
	void Update()
    {
        // The AI runs only standalone or on the authoritative, finalized AI copy. Order matters,
        // since each step uses state set by the one before.
        if ((!sm || (sm.HasAuthority() & sm.IsDone() & sm.isAI))) {
            // Converts the cell offset into world units at 1024 per cell: defending (3,2) while in
            // (2,2) puts home at x 1024, z 0.
            Vector2 vect = sm ? (Vector2)((sm.aiBrain.cellToDefend - CellManager.cellManager.currentCell) * 1024) : Vector2.zero;
            homeCellPosition.x = vect.x;
            homeCellPosition.z = vect.y;
            DetermineTarget();
            DetermineTactics();
            ExecuteTactics();
            TrackTransform();
        }
    }

    private void OnDestroy()
    {
        // desiredTransform is a separate scene object, so it is destroyed along with the worm.
        if (desiredTransform) Destroy(desiredTransform.gameObject);
    }

    /// <summary>
    /// Called when a vital part is disabled. With hp 5 and damageWhenDestroyed 1 on each vital, the
    /// fifth lost vital calls Destroy.
    /// </summary>
    private void DestroyVital(ShipVital sv) {
        hp -= sv.damageWhenDestroyed;
        tailSpeed -= sv.destroyEffectMagnitude1;
        sv.setActiveWhenDestroyed.SetActive(true);
        rb.angularDrag -= sv.destroyEffectMagnitude2;
        if (sv.destructionRewards) {
            // Resources are granted only on the server and only if the reward lists any; quest
            // progress is per client, for a local player who damaged the ship.
            if (sm.isServer & sv.destructionReward.GetResource().Length > 0)
                sm.GiveResourcesToAttackers(sv.destructionReward);
            if (sm.isClient && sm.DidPlayerDamageShip(playercontrol.localPC.hpModule) & !(sv.destructionChallenge == QuestManager.Challenge.none)) {
                QuestManager.qm.AdvanceChallenge(sv.destructionChallenge, 1);
            }
        }
        
        if (hp <= 0)
            Destroy();
    }

    private bool destroyed = false;
    private void Destroy()
    {
        // destroyed makes this run once, even though CleanUpSlaves then disables more vitals and
        // so calls DestroyVital again.
        if (!destroyed) {
            foreach (ShipVital sv in vitals)
                sv.destructionRewards = false; //Avoid giving rewards from these.

            destroyed = true;

            sm.sProps.MarkAsDefeated();
            if (sm.isServer)
				StartCoroutine(CleanUpSlaves());
            huffAudSrc.Stop();
        }
    }

    /// <summary>
    /// Leaves every vital one hit point from destruction.
    /// </summary>
    public void EasyMode() {
        foreach(ShipVital sv in vitals) {
            commands.cmds.DamagePart(sv.part, sv.part.hp - 1);
        }
    }

    /// <summary>
    /// Server only: breaks each vital still alive, 0.1 seconds apart, then removes the ship after
    /// 120 seconds.
    /// </summary>
    IEnumerator CleanUpSlaves() {
        foreach (ShipVital sv in vitals) {
            if (sv.part.alive) { 
            commands.cmds.DamagePart(sv.part, sv.part.hp);
            yield return new WaitForSeconds(0.1f);

            }
        }

        yield return new WaitForSeconds(120f);
        damageManager.DestroyShip(sm, true);
    }

    /// <summary>
    /// Places desiredTransform. With no target it circles home; beyond range of home it heads back;
    /// otherwise the tactic and modifiers shape the point, and its height is finally kept at -50 or
    /// above.
    /// </summary>
    private void ExecuteTactics() {
        Vector3 tp;
        Vector3 delta;
        float distance;
        if (!targetShip) {
            tp = homeCellPosition;
            tp.y = GMData.GMDataScript.GetBaseSeaLevel() - depthGravityStart;
            delta = tp - transform.position;
            delta.y = 0;
            float distance2 = delta.magnitude;
            delta /= distance2;
            desiredTransform.position = tp;
            desiredTransform.RotateAround(transform.position, Vector3.up, Mathf.Lerp(-180, 0, distance2 / 250) * Mathf.Sign(Vector3.Dot(transform.right, delta))); //Ensure that the longest range is aiming towards home cell.
            return;
        }

        Vector2 toCell = new Vector2(homeCellPosition.x, homeCellPosition.z);
        toCell.x -= transform.position.x;
        toCell.y -= transform.position.z;
		// Hysteresis: once too far, the worm must get within half the squared range to re-engage,
		// which at 360000 is about 424 of the 600 units.
		if (toCell.sqrMagnitude > (tooFarAway ? maxRangeSquared / 2 : maxRangeSquared)) {
			tooFarAway = true;
			desiredTransform.position = new Vector3(toCell.x, -20, toCell.y);
			return;
		}
		tooFarAway = false;
		tp = targetShip.transform.position;
        // Targets are kept at or below the depth where gravity starts; delta then becomes the
        // horizontal unit direction and distance the horizontal distance.
        tp.y = Mathf.Min(GMData.GMDataScript.GetBaseSeaLevel() - depthGravityStart, tp.y);
        delta = tp - transform.position;
        delta.y = 0;
        distance = delta.magnitude;
        delta /= distance;
        switch (tactic) {
            // Charge: within 220 units with the target outside about 60 degrees of the nose, aim
            // 300 units back from the target to open distance; otherwise aim 60 units beyond the
            // target so the worm rams through.
            case SharkTactic.charge:
                //Check if it is closer to side of ship
                if (distance < 220 & Vector3.Dot(transform.forward, delta) < 0.5f) {
                    desiredTransform.position = tp - delta * 300;
                } else { 
                    desiredTransform.position = tp + delta * 60;
                }
                break;
            case SharkTactic.pass:
                // Enters the pass within 75 units and keeps it until beyond 200; while inside, the
                // target is 60 units straight ahead, so the worm runs past.
                if (distance < (insideRange ? 200 : 75)) {
                    insideRange = true;
                    tp = transform.position + (transform.forward * 60);
                    tp.y = Mathf.Min(GMData.GMDataScript.GetBaseSeaLevel() - depthGravityStart, targetShip.transform.position.y);
                } else {
                    insideRange = false;
                }
                desiredTransform.position = tp;
                break;
            case SharkTactic.circle:
                desiredTransform.position = tp;
                // Rotates the target around the worm by up to 180 degrees, fading to 0 at 250
                // units (90 at 125), signed by which side the target lies on.
                desiredTransform.RotateAround(transform.position, Vector3.up, Mathf.Lerp(-180, 0, distance / 250) * Mathf.Sign(Vector3.Dot(transform.right, delta)));
                break;

        }

        // Beyond 175 units the target drops 45; closer, if the worm is more than 10 below the
        // gravity depth, the target rises 100 to strike upward.
        if (((int)tacticModifier &(int)SharkTacticModifier.diveWhenDistant) > 0 ){
            if (distance > 175) {
                desiredTransform.position +=  Vector3.down * 45;
            }
            else if (transform.position.y < GMData.GMDataScript.GetBaseSeaLevel() - depthGravityStart - 10) {
                desiredTransform.position += Vector3.up * 100;
            }
        }

        if (((int)tacticModifier & (int)SharkTacticModifier.wiggle) > 0) {
            // PingPong over 3 sweeps the heading between -45 and 45 degrees, one full cycle per 6
            // units of matchTime.
            desiredTransform.RotateAround(transform.position, Vector3.up, (Mathf.PingPong(GMData.GMDataScript.matchTime, 3) - 1.5f) / 1.5f * 45);
        }

        if (desiredTransform.position.y < -50) {
            Vector3 pp = desiredTransform.position;
            pp.y = -50;
            desiredTransform.position = pp;
        }
        
    }



    /// <summary>
    /// Requires non-empty combatTactics and combatTacticModifiers. Two modifier picks are ORed, so
    /// the result can be none, one or both.
    /// </summary>
    private void DetermineTactics() {
        tacticsClock += Time.deltaTime;
        if (tacticsClock > timeBetweenTactics) {
            tacticsClock = 0;
            tactic = combatTactics[Random.Range(0, combatTactics.Length)];
            tacticModifier = SharkTacticModifier.none;
            tacticModifier |= combatTacticModifiers[Random.Range(0, combatTacticModifiers.Length)];
            tacticModifier |= combatTacticModifiers[Random.Range(0, combatTacticModifiers.Length)];
        }
    }

    /// <summary>
    /// Picks the enemy with the highest mass times firepower times pressureMax within range of
    /// home. Itself and its own team are skipped, ties keep the first found, and no ship in range
    /// leaves targetShip null.
    /// </summary>
    private void DetermineTarget() {
        targetingClock += Time.deltaTime;
        if (targetingClock > timeBetweenTargeting) {
            targetingClock = 0;
            targetShip = null;
            float firepower = float.NegativeInfinity;
            float targetFirepower;
            foreach (shipManager target in GMData.GMDataScript.allAirships) {
                if (target == sm || (sm && target.team == sm.team)) continue;
                // Copying the target's height makes the range test horizontal.
                homeCellPosition.y = target.transform.position.y;
                Vector3 delta = target.transform.position - homeCellPosition;
                if (delta.sqrMagnitude > maxRangeSquared) continue;
                targetFirepower = target.rb.mass * target.GetFirepower() * target.pressureMax;
                if (targetFirepower > firepower) {
                    firepower = targetFirepower;
                    targetShip = target;
                }
            }
        }
    }

    private void TrackTransform() {
        newPosition = rb.position;
        depth = GMData.GMDataScript.GetDepthBelowSeaLevel(newPosition); //Returns a positive value if below sea level.
        depth -= depthGravityStart;
        // When shallower than depthGravityStart, movement.y is held near -30 and stepped toward
        // gravity by gravity/-4 per second (2.5 at -10), so the worm sinks; deeper, there is no
        // vertical push.
        if (depth < 0) movement.y = Mathf.MoveTowards(Mathf.Min(movement.y, -30), gravity, Time.deltaTime * gravity / -4);
        else movement.y = 0;
        // Once destroyed, 30 up is added and a turn of at most 3 degrees toward the identity
        // rotation rights the body; swim steering stops.
        if (destroyed) {
            movement.y += 30;
            Quaternion turn = Quaternion.identity * Quaternion.Inverse(rb.rotation);
            float angleError = Quaternion.Angle(Quaternion.identity, turn);
            turn = Quaternion.Slerp(Quaternion.identity, turn, 3 / angleError); //Do a limited turn.
            turnForce.x = turn.x;
            turnForce.y = turn.y;
            turnForce.z = turn.z;
            turnForce *= 4;
            return;
        }
        
        Vector3 delta = desiredTransform.position - newPosition;
        float distance = delta.magnitude;
        Vector3 destination = delta.normalized;
        if (distance > 0.1f) {
            Quaternion turn = Quaternion.LookRotation(destination, Vector3.up);
            float angleError = Quaternion.Angle(rb.rotation, turn);
            // Slerp by maxTurn/angleError caps the request: at 90 degrees error with maxTurn 45, t
            // is 0.5, giving 45 degrees; smaller errors clamp t to 1.
            turn = Quaternion.Slerp(rb.rotation, turn, maxTurn / angleError); //Do a limited turn.
            turn *= Quaternion.Inverse(rb.rotation); //Make it local.
            turnForce.x = turn.x;
            turnForce.y = turn.y;
            turnForce.z = turn.z;
            // The quaternion's x, y, z act as a torque axis scaled by the sine of half the angle,
            // fading linearly inside turnSlowBuffer degrees.
            turnForce *= turnSpeed * Mathf.Clamp01(angleError / turnSlowBuffer);
            // Distance 5 and error 18, with buffers 10 and 90, give 0.5 - 0.2 = 0.3 of tailSpeed;
            // 90 degrees off gives 0. Speed changes by at most 1/3 per second.
            speed = Mathf.MoveTowards(speed, Mathf.Clamp01(distance / positionSlowBuffer - angleError / angleErrorSpeedSlow) * tailSpeed, Time.deltaTime / 3);
            swimMovement = (transform.forward * (speed * swimSpeed));
        }
        // Within 0.1 units, swimMovement keeps its last value.
        totalMove = swimMovement;
        
    }
    private float depth;

}
