/*
 * Steers and animates a shark that is built as a ship part, or as a standalone rigidbody when no
 * ship manager is attached. On the side that runs its AI, Update picks a target ship by score and
 * draws a random tactic with modifier flags. It then places a separate target transform
 * accordingly and turns the offset to it into swim velocity and torque, which FixedUpdate applies
 * to the rigidbody. Vital parts act as hit points: losing one weakens swimming, and losing enough
 * marks the shark defeated, finishes off the other vitals and removes the ship after a delay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SharkManager : MonoBehaviour {
    [SerializeField]
    private float mass = 30000;
    [SerializeField]
    private Vector3 momentOfIntertia = new Vector3(184386f, 239557f, 233250f);
    [SerializeField]
    private float tailSpeed = 1;
    [SerializeField]
    private float swimSpeed = 15;
    [SerializeField]
    private float turnSpeed = 10;
    [SerializeField]
    private float maxTurn = 45;
    [SerializeField]
    private float turnSlowBuffer = 10;
    [SerializeField]
    private float positionSlowBuffer = 10;
    [SerializeField]
    private float angleErrorSpeedSlow = 90;
    [SerializeField]
    private float tailTurnAnimationStrength = 10;
    [SerializeField]
    private float depthGravityStart = 5;
    [SerializeField]
    private float gravity = -10;

    private Vector3 movement = Vector3.zero;

    private float targetingClock = 20;
    [SerializeField]
    private float timeBetweenTargeting = 30;
    /// <summary>
    /// This is compared with squared horizontal distances to the home offset; the default equals
    /// 600 units.
    /// </summary>
    [SerializeField]
    private float maxRangeSquared = 360000;
    private float tacticsClock = 20;
    [SerializeField]
    private float timeBetweenTactics = 30;

    [SerializeField]
    private SharkTactic tactic = SharkTactic.circle;
    /// <summary>
    /// The offset of the defended cell from the current cell in x and z, refreshed each Update. Its
    /// y is overwritten during target scoring.
    /// </summary>
    private Vector3 homeCellPosition = Vector3.zero;

    [SerializeField]
    private float forcePower = 0.01f;
    private Vector3 totalMove = Vector3.zero;

    [SerializeField]
    private int specialType = 2;

    [SerializeField]
    private int hp = 5;

    [SerializeField]
    Animator a;
    private int turnHash;
    private int tiltHash;
    private int speedHash;
    private int mouthHash;

    private Vector3 newPosition = Vector3.zero;
    private Vector3 turnForce = Vector3.zero;
    private Vector3 oldForward = Vector3.zero;

    [SerializeField]
    Rigidbody rb;
    [SerializeField]
    shipPart sp;
    shipManager sm;

    [Range(-1, 1)]
    [SerializeField]
    float turn;
    [Range(-1, 1)]
    [SerializeField]
    float tilt;
    float speed = 0;
    [Range(0, 1)]
    [SerializeField]
    float mouth;
    [SerializeField]
    private Transform desiredTransform;

    Vector3 swimMovement = Vector3.zero;

    shipManager targetShip = null;
    [SerializeField]
    private SharkTactic[] combatTactics;
    [SerializeField]
    private SharkTacticModifier[] combatTacticModifiers;
    [SerializeField]
    private SharkTacticModifier tacticModifier;
    bool insideRange = false;
    bool tooFarAway = false;

    [SerializeField]
    private ShipVital[] vitals;
    int maxHP;

    [SerializeField]
    AudioSource huffAudSrc;

    enum SharkTactic {
        charge,
        pass,
        circle
    }
    /// <summary>
    /// none is zero and the other values are single bits, so two modifiers can be OR-ed together
    /// and tested with masks.
    /// </summary>
    enum SharkTacticModifier
    {
        none,
        diveWhenDistant = 1,
        wiggle = 2
    }
    [System.Serializable]
    class ShipVital
    {
        public shipPart part;
        public GameObject setActiveWhenDestroyed;
        public int damageWhenDestroyed = 1;
        public float destroyEffectMagnitude1;
        public float destroyEffectMagnitude2;
        public bool destructionRewards = true;
        public cubeProps.PartCost destructionReward = new cubeProps.PartCost();
        public QuestManager.Challenge destructionChallenge = QuestManager.Challenge.none;
    }

    private void Awake()
    {
        sp.initialize += Initialize;
        maxHP = hp;
    }

    void Initialize()
    {
        sm = sp.sm;
        sm.SubscribeFinalize(SetCollisionType);

        rb = sm.rb;
        // Ship gravity is zeroed on y; TrackTransform supplies the shark's own vertical
        // acceleration.
        sm.gravityForce.y = 0;

        foreach(ShipVital sv in vitals)
        {
            // Each vital's disable callback runs DestroyVital; nothing is registered for rebuild.
            sv.part.SubscribeDisableRebuild(delegate
            {
                DestroyVital(sv);
            }, null);
        }
        sm.special = specialType;
    }

    private void SetCollisionType()
    {
        // Runs after the ship finishes building and overrides the rigidbody settings: continuous
        // collision, custom inertia, no gravity and drag of 1.
        rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
        sm.bonusInertia = momentOfIntertia;

        rb.useGravity = false;
        rb.drag = 1;
        rb.angularDrag = 1;
    }

    // Start is called before the first frame update
    void Start() {
        turnHash = Animator.StringToHash("Turn");
        tiltHash = Animator.StringToHash("Tilt");
        speedHash = Animator.StringToHash("Speed");
        mouthHash = Animator.StringToHash("Mouth");

        // Created at runtime and owned by this component; OnDestroy removes it.
        desiredTransform = new GameObject("Shark Target").transform;
        // Both clocks start one second short of their interval, so the first target and tactic are
        // chosen about a second in.
        tacticsClock = timeBetweenTactics - 1;
        targetingClock = timeBetweenTargeting - 1;

        // Without a ship manager, the shark adds its own rigidbody and cell transform and uses the
        // serialized mass.
        if (!sm)
        {
            rb = gameObject.AddComponent<Rigidbody>();
            gameObject.AddComponent<CellTransform>();

            rb.mass = mass;
            rb.useGravity = false;
            rb.drag = 1;
            rb.angularDrag = 1;

        }
        if (sm)
            sm.GetComponent<syncPos>().kp = 1;
        rb.interpolation = RigidbodyInterpolation.Interpolate;

        // On the server, the shark defends the cell it starts in, at once if the ship is finished
        // and otherwise after finalize, and the cell is sent to clients.
        if (sm && sm.isServer)
        {
            Vector2Int cell = CellManager.cellManager.GetCellOfPosition(transform.position);
            if (sm.IsDone())
                AutoPilot.AIDefendCell(sm, cell);
            else
                sm.SubscribeFinalize(delegate { AutoPilot.AIDefendCell(sm, cell); });
            commands.cmds.RpcSyncCellDefense(sm.gameObject, cell.x, cell.y);
        }
    }

    private void FixedUpdate()
    {
        // A velocity change toward totalMove: with forcePower 0.01, each step closes 1% of the
        // difference, vertical velocity included. Once destroyed, only movement and torque act.
        if (!destroyed)
            rb.AddForce((totalMove - rb.velocity) * forcePower, ForceMode.VelocityChange);

        rb.AddForce(movement, ForceMode.Acceleration);
        // turnForce is multiplied by mass before it is applied as torque.
        rb.AddTorque(turnForce * rb.mass);


        FixedAnimate();
    }

    bool destroyed = false;
    void Update() {
        // The AI runs when there is no ship manager, or when this instance has authority over a
        // finished AI ship; every other case only animates.
        if (!sm || (sm.HasAuthority() && sm.IsDone() && sm.isAI))
        {
            // Example: defending cell (3,2) from current cell (2,2) gives a home offset of (1024,
            // 0) in x and z.
            Vector2 difference = sm ? (Vector2)((sm.aiBrain.cellToDefend - CellManager.cellManager.currentCell) * 1024) : Vector2.zero;
            homeCellPosition.x = difference.x;
            homeCellPosition.z = difference.y;
            // The order matters: the target and tactic from this frame decide where
            // desiredTransform goes, and TrackTransform then steers toward it.
            DetermineTarget();
            DetermineTactics();
            ExecuteTactics();
            TrackTransform();
        }

        Animate();
    }

    private void OnDestroy()
    {
        if (desiredTransform)
            Destroy(desiredTransform.gameObject);

    }


    void DestroyVital(ShipVital sv)
    {
        // Each lost vital lowers hp, tail speed and angular drag by its own amounts and enables
        // its destroyed object.
        hp -= sv.damageWhenDestroyed;
        tailSpeed -= sv.destroyEffectMagnitude1;
        sv.setActiveWhenDestroyed.SetActive(true);
        rb.angularDrag -= sv.destroyEffectMagnitude2;
        if (sv.destructionRewards)
        {
            // Resources are granted on the server only when the reward lists at least one
            // resource. The challenge advances on the client only if the local player damaged this
            // ship.
            if (sm.isServer && sv.destructionReward.GetResource().Length > 0)
                sm.GiveResourcesToAttackers(sv.destructionReward);
            if(sm.isClient && sm.DidPlayerDamageShip(playercontrol.localPC.hpModule) && sv.destructionChallenge != QuestManager.Challenge.none)
                QuestManager.qm.AdvanceChallenge(sv.destructionChallenge, 1);
        }

        if (hp <= 0)
            Destroy();
    }

    void Destroy()
    {
        // The flag makes the defeat sequence run once.
        if (!destroyed)
        {
            // Rewards are switched off first, so vitals lost after defeat give nothing further.
            foreach (ShipVital sv in vitals)
                sv.destructionRewards = false;
            destroyed = true;
            sm.sProps.MarkAsDefeated();
            if (sm.isServer)
                StartCoroutine(CleanUpSlaves());
            huffAudSrc.Stop();
        }
    }
    public void EasyMode()
    {
        // Passes each vital's hp minus one as the damage amount.
        foreach (ShipVital sv in vitals)
            commands.cmds.DamagePart(sv.part, sv.part.hp - 1);
    }
    IEnumerator CleanUpSlaves()
    {
        // Damages each remaining vital by its full hp, 0.1 seconds apart, then waits 120 seconds
        // before destroying the ship.
        foreach (ShipVital sv in vitals)
            if (sv.part.alive)
            {
                commands.cmds.DamagePart(sv.part, sv.part.hp);
                yield return new WaitForSeconds(0.1f);
            }
        yield return new WaitForSeconds(120);
        damageManager.DestroyShip(sm, true);
    }


    void ExecuteTactics()
    {
        if (targetShip)
        {

            Vector2 difference = new Vector2(homeCellPosition.x, homeCellPosition.z);
            difference.x -= transform.position.x;
            difference.y -= transform.position.z;

            // The leash uses hysteresis: leaving needs more than maxRangeSquared, and once out,
            // the shark counts as too far until it is back within half of that. With 360000, it
            // leaves past 600 units and returns inside about 424.
            if(difference.sqrMagnitude > (tooFarAway ? maxRangeSquared / 2 : maxRangeSquared))
            {
                tooFarAway = true;
                desiredTransform.position = new Vector3(difference.x, -20, difference.y);
                // While too far away, no tactic is applied this frame.
                return;
            }
            else
            {
                tooFarAway = false;

            }


            Vector3 targetPosition = targetShip.transform.position;
            // The aim point is kept no higher than depthGravityStart below base sea level.
            targetPosition.y = Mathf.Min(GMData.GMDataScript.GetBaseSeaLevel() - depthGravityStart, targetPosition.y);
            Vector3 diff = targetPosition - transform.position;
            // Distance and direction are horizontal only; diff becomes a unit vector toward the
            // target.
            diff.y = 0;
            float dist = diff.magnitude;
            diff /= dist;
            switch(tactic)
            {
                case SharkTactic.charge:
                    // Charge: within 220 with the nose more than 60 degrees off the target, it
                    // backs off to a point 300 from the target on the shark's side. Otherwise it
                    // aims 60 past the target, so the run carries through.
                    if (dist < 220 && Vector3.Dot(transform.forward, diff) < 0.5f)
                        desiredTransform.position = targetPosition - diff * 300;
                    else
                        desiredTransform.position = targetPosition + diff * 60;
                    break;
                case SharkTactic.pass:
                    // Pass: it enters at 75 and leaves at 200. While inside, it aims 60 ahead of
                    // its own nose at the capped target depth, so it keeps going past.
                    if (dist < (insideRange ? 200 : 75))
                    {
                        insideRange = true;
                        diff = transform.position + transform.forward * 60;
                        diff.y = Mathf.Min(GMData.GMDataScript.GetBaseSeaLevel() - depthGravityStart, targetShip.transform.position.y);
                        desiredTransform.position = diff;
                    }
                    else
                    {
                        insideRange = false;
                        desiredTransform.position = targetPosition;
                    }
                    break;
                case SharkTactic.circle:
                    desiredTransform.position = targetPosition;
                    // Circle: the target point is swung around the shark by an angle from -180 at
                    // distance 0 to 0 at 250 or more (-90 at 125), signed by the target's side. Up
                    // close, it heads sideways or away instead of straight in.
                    desiredTransform.RotateAround(transform.position, Vector3.up, Mathf.Lerp(-180, 0, dist / 250) * Mathf.Sign(Vector3.Dot(transform.right, diff)));
                    break;
            }

            if(((int)tacticModifier & (int)SharkTacticModifier.diveWhenDistant) > 0)
            {
                // Beyond 175 the point drops 45. Closer in, if the shark is more than 10 below the
                // depth limit, the point rises 100.
                if(dist > 175)
                    desiredTransform.position += Vector3.down * 45;
                else if (transform.position.y < GMData.GMDataScript.GetBaseSeaLevel() - depthGravityStart - 10)
                    desiredTransform.position += Vector3.up * 100;
            }
            if(((int)tacticModifier & (int)SharkTacticModifier.wiggle) > 0)
                desiredTransform.RotateAround(transform.position, Vector3.up, (Mathf.PingPong(GMData.GMDataScript.matchTime, 3) - 1.5f) / 1.5f * 45);
            
            // The target depth is floored at -50.
            if (desiredTransform.position.y < -50)
            {
                Vector3 pos = desiredTransform.position;
                pos.y = -50;
                desiredTransform.position = pos;
            }
        }
        else
        {
            // Without a target, the shark circles the home offset at the depth limit, using the
            // same angle rule as circle.
            Vector3 homeUpPosition = homeCellPosition;
            homeUpPosition.y = GMData.GMDataScript.GetBaseSeaLevel() - depthGravityStart;
            Vector3 diff = homeUpPosition - transform.position;
            diff.y = 0;
            float dist = diff.magnitude;
            diff /= dist;

            desiredTransform.position = homeUpPosition;
            desiredTransform.RotateAround(transform.position, Vector3.up, Mathf.Lerp(-180, 0, dist / 250) * Mathf.Sign(Vector3.Dot(transform.right, diff)));
        }
    }

    void DetermineTactics()
    {
        tacticsClock += Time.deltaTime;
        if (tacticsClock > timeBetweenTactics)
        {
            tacticsClock = 0;
            // The int Random.Range excludes its upper bound, so every entry can be picked; each
            // array needs at least one entry.
            tactic = combatTactics[Random.Range(0, combatTactics.Length)];
            tacticModifier = SharkTacticModifier.none;
            // Two random picks are OR-ed, so the result can be none, one flag or both.
            tacticModifier |= combatTacticModifiers[Random.Range(0, combatTacticModifiers.Length)];
            tacticModifier |= combatTacticModifiers[Random.Range(0, combatTacticModifiers.Length)];
        }
    }

    void DetermineTarget()
    {
        targetingClock += Time.deltaTime;
        if (targetingClock > timeBetweenTargeting)
        {
            targetingClock = 0;
            // The target is cleared first, so it stays null if no candidate qualifies.
            targetShip = null;
            float maxScore = float.NegativeInfinity;
            float score;
            foreach(shipManager candidate in GMData.GMDataScript.allAirships)
            {
                if (candidate == sm || (sm && candidate.team == sm.team))
                    continue;
                // Copying the candidate's height into homeCellPosition makes the range check
                // horizontal only.
                homeCellPosition.y = candidate.transform.position.y;
                if ((candidate.transform.position - homeCellPosition).sqrMagnitude > maxRangeSquared)
                    continue;
                // The score is mass times firepower times pressureMax, and the highest score wins.
                score = candidate.rb.mass * candidate.GetFirepower() * candidate.pressureMax;
                if(score > maxScore)
                {
                    maxScore = score;
                    targetShip = candidate;
                }
            }
        }
    }

    float depth;
    void TrackTransform()
    {
        newPosition = rb.position;
        depth = GMData.GMDataScript.GetDepthBelowSeaLevel(newPosition);

        depth -= depthGravityStart;
        // Depth is taken relative to depthGravityStart. While the result is negative, a downward
        // acceleration is set; otherwise vertical acceleration is zero.
        if(depth < 0)
            movement.y = Mathf.MoveTowards(Mathf.Min(movement.y, -30), gravity, Time.deltaTime * gravity / -4);
        else
            movement.y = 0;

        if (destroyed)
        {
            // A destroyed shark gets 30 extra upward acceleration and turns back toward the
            // identity rotation, at most 3 degrees per evaluation. The quaternion's vector part,
            // times 4, is the torque.
            movement.y += 30;
            Quaternion tdtD = Quaternion.identity * Quaternion.Inverse(rb.rotation);
            float tdAngleD = Quaternion.Angle(Quaternion.identity, tdtD);
            tdtD = Quaternion.Slerp(Quaternion.identity, tdtD, 3 / tdAngleD);
            turnForce.x = tdtD.x;
            turnForce.y = tdtD.y;
            turnForce.z = tdtD.z;
            turnForce *= 4;

            return;
        }

        Vector3 difference = desiredTransform.position - newPosition;
        float distance = difference.magnitude;
        Vector3 diffDir = difference.normalized;
        // Within 0.1 of the point, turnForce and swimMovement keep their last values.
        if(distance > 0.1f)
        {
            Quaternion targetDirection = Quaternion.LookRotation(diffDir, Vector3.up);
            float tdAngle = Quaternion.Angle(rb.rotation, targetDirection);
            // Slerp clamps its factor, so the step is limited to maxTurn degrees; the vector part
            // of the remaining delta becomes the torque.
            targetDirection = Quaternion.Slerp(rb.rotation, targetDirection, maxTurn / tdAngle);

            targetDirection *= Quaternion.Inverse(rb.rotation);
            turnForce.x = targetDirection.x;
            turnForce.y = targetDirection.y;
            turnForce.z = targetDirection.z;
            // Turning strength is full at turnSlowBuffer degrees of error or more and fades
            // linearly below that.
            turnForce *= turnSpeed * Mathf.Clamp01(tdAngle / turnSlowBuffer);

            // The speed target falls with closeness and heading error. Distance 20 at 45 degrees
            // off gives clamp01(2 - 0.5) = 1 times tailSpeed; distance 5 on course gives 0.5.
            // Speed moves toward the target by 1/3 per second.
            speed = Mathf.MoveTowards(speed, Mathf.Clamp01(distance / positionSlowBuffer - tdAngle / angleErrorSpeedSlow) * tailSpeed, Time.deltaTime / 3);
            swimMovement = transform.forward * (speed * swimSpeed);

        }

        totalMove = swimMovement;
    }

    void Animate()
    {
        if(!destroyed)
            a.Play(0, 0, (GMData.GMDataScript.matchTime / 2) % 1);
        a.SetFloat(mouthHash, mouth);

        Vector3 localForce = transform.InverseTransformDirection(turnForce);
        // Tail turn and tilt follow the local torque, clamped to -1..1 and eased by 0.2 per
        // second.
        turn = Mathf.MoveTowards(turn, Mathf.Clamp(localForce.y * tailTurnAnimationStrength, -1f, 1f), Time.deltaTime / 5);
        tilt = Mathf.MoveTowards(tilt, Mathf.Clamp(-localForce.x * tailTurnAnimationStrength, -1f, 1f), Time.deltaTime / 5);

        a.SetFloat(turnHash, turn);
        a.SetFloat(tiltHash, tilt);
    }
    void FixedAnimate()
    {
    }
}
