/*
 * Guides a fired missile. It speeds up along a curve over its arming time, starts looking for a
 * target partway through that time, and then steers each physics step toward an offset point on
 * the target. SpeedAdjust calls TryToGetTarget until primed is set. That search either scans one
 * ship every few calls or takes the nearest allied deployable target. Turn then uses target and
 * targetError to build a sideways steering force. ExtraFire and ExtraDetonate bracket each shot:
 * they move the tail effect and raise or lower c.activeShots. OnEnable clears the lock so the
 * object can fire again, HandleDamagePartTargets reports hits per ship, and SyncState writes the
 * position into sync messages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class Missile : projectile
{
    [Header("Missile")]
    [SerializeField] float griefTime = 10;
    /// <summary>
    /// Sampled at timeAlive / primeTime, so the curve's x axis runs from 0 at launch to 1 when
    /// primeTime is reached; it scales both forward speed and turn strength.
    /// </summary>
    [SerializeField] AnimationCurve speedOverLifeTime;
    /// <summary>
    /// Seconds before the double-toggle and sphere checks in TryToHit start; target search begins
    /// earlier, at primeTime * lockOnDelayMult.
    /// </summary>
    [SerializeField] float primeTime;
    [SerializeField] ParticleSystem tail;

    /// <summary>
    /// Velocity from the latest SpeedAdjust; Turn reads its magnitude for lead prediction.
    /// </summary>
    Vector3 newSpeed = Vector3.zero;

    [SerializeField] float turnSpeed;
    /// <summary>
    /// Degrees between the missile's forward axis and a ship's centre of mass beyond which that
    /// ship is ignored.
    /// </summary>
    [SerializeField] float maxAngle = 135;
    [SerializeField] float maxRange = 400;
    /// <summary>
    /// Ships nearer than this are scored as if at maxRange, which still passes the range test but
    /// ranks them last under distance priority.
    /// </summary>
    [SerializeField] float minRange = 100;
    /// <summary>
    /// Caps the angle, in degrees, that Turn uses as steering magnitude; primed stops target search
    /// once a lock exists.
    /// </summary>
    [SerializeField] float maxTurn; bool primed;
    [SerializeField] bool checkVisibility = true;
    bool visible = true;

    shipManager targetSM;
    Transform target;
    shipPart sp;
    /// <summary>
    /// Size of the extra pull toward the aim point that SpeedAdjust adds after lock-on when
    /// speedOnLockOn is set.
    /// </summary>
    [SerializeField] float lockOnSpeed = 1;
    [SerializeField] float lifeTimeAfterLock = 5;
    /// <summary>
    /// Fraction of primeTime before search starts; 0.5 with a primeTime of 2 starts the search at 1
    /// second.
    /// </summary>
    [SerializeField] float lockOnDelayMult = 0.5f;

    /// <summary>
    /// Aim point in the target's local space, chosen once when the lock is made.
    /// </summary>
    Vector3 targetError;
    [SerializeField] bool predictTargetDestination;
    [SerializeField] bool teamColored;
    [SerializeField] Renderer[] teamRends;
    [SerializeField] bool destructable;
    /// <summary>
    /// Last seen c.sp.active value; together with waitingForDouble and dcTimer it detects two
    /// changes within 0.25 seconds.
    /// </summary>
    bool lastFlag = false;
    bool waitingForDouble;
    float dcTimer;
    [SerializeField] bool sphereDetection = false;
    [SerializeField] Collider col;
    [SerializeField] Collider col2;
    [SerializeField] TargetPriority targetPriority = TargetPriority.mass;

    /// <summary>
    /// Linecasts count only colliders on layers 0 and 23 as blocking.
    /// </summary>
    private int visibilityLayerMask = (1 << 23) | (1 << 0);



    /// <summary>
    /// Without an active network client the hit puff and tail objects are destroyed; later code
    /// tests tail before use, and a destroyed object fails that test.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        sp = GetComponent<shipPart>();
        // Registers SyncState so that each sync message the shipPart builds includes this
        // missile's position.
        sp.syncState += SyncState;
        if (!NetworkClient.active)
        {
            if (hitPuff)
            {
                Destroy(hitPuff.gameObject);
            }
            if (tail)
            {
                Destroy(tail.gameObject);
            }
        }
        targettingMask = damageManager.defaultDamageMaskNoPlayer;
    }

    /// <summary>
    /// Only active missiles write entries. Each coordinate goes out as its raw 32-bit float pattern
    /// under entries 13, 14 and 15, so converting back gives the exact value.
    /// </summary>
    void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        if (this.gameObject.activeSelf)
        {
            ushort partNum = GetComponent<shipPart>().partNum;
            Vector3 pos = transform.position;

            syncMessage.AddEntry(partNum, 13, BitConverter.ToUInt32(BitConverter.GetBytes(pos.x), 0));
            syncMessage.AddEntry(partNum, 14, BitConverter.ToUInt32(BitConverter.GetBytes(pos.y), 0));
            syncMessage.AddEntry(partNum, 15, BitConverter.ToUInt32(BitConverter.GetBytes(pos.z), 0));
        }
    }

    /// <summary>
    /// Clears the speed and the lock, so a missile enabled again starts unprimed and must search
    /// anew.
    /// </summary>
    void OnEnable()
    {
        newSpeed = Vector3.zero;
        primed = false;
        target = null;
        targetSM = null;
        sp.ResetAlive();
    }
    void OnDisable()
    {
    }

    /// <summary>
    /// After primeTime, a destructable missile explodes when c.sp.active changes twice in about
    /// 0.25 seconds. The first change starts dcTimer at one frame's delta and each later frame adds
    /// its delta. A second change before the timer reaches 0.25 explodes at once; otherwise the
    /// wait is dropped.
    /// </summary>
    public override void TryToHit()
    {
        if (destructable & timeAlive > primeTime)
        {
            if (c.sp.active != lastFlag)
            {
                lastFlag = c.sp.active;
                if (!waitingForDouble)
                { dcTimer = Time.deltaTime; waitingForDouble = true; }
                else if (waitingForDouble)
                {
                    waitingForDouble = false;
                    Explode(null, transform.position);
                    return;
                }
            }
            if (waitingForDouble)
            {
                dcTimer += Time.deltaTime;
                if (dcTimer >= 0.25f)
                    waitingForDouble = false;
            }
        }
        // Sphere detection replaces the base hit test only after primeTime; before then, or with
        // sphereDetection off, base.TryToHit runs.
        if (sphereDetection & timeAlive > primeTime)
        {
            // The missile's own colliders are off during the overlap test so the radius-1.7 sphere
            // cannot count them, then they are restored.
            col.enabled = false;
            col2.enabled = false;
            if (Physics.CheckSphere(transform.position, 1.7f, targettingMask))
            {
                Explode(null, transform.position);
            }
            col.enabled = true;
            col2.enabled = true;
        }
        else
            base.TryToHit();
    }

    public override bool ShouldIncreaseGriefScore()
    {
        return timeAlive < griefTime;
    }

    /// <summary>
    /// Starts a shot. The tail is hidden and parked 1.95 units behind the missile until
    /// GetShipTarget shows it, and the scan index is reset so the next check takes a fresh ship
    /// list.
    /// </summary>
    public override void ExtraFire()
    {
        c.activeShots++;
        targetHidden = false;
        lastCheckedTarget = 0;
        if (tail)
        {
            tail.gameObject.SetActive(false);
            tail.transform.parent = transform;
            tail.transform.localPosition = new Vector3(0, 0, -1.95f);
        }
        if (tr)
        {
            tr.ResetTrail();
        }
    }

    /// <summary>
    /// Ends a shot. The tail is unparented before it is shown, so its particles stay where the
    /// missile died, and the decrement balances the increment in ExtraFire.
    /// </summary>
    public override void ExtraDetonate()
    {
        if (a)
        {
            a.Stop();
        }
        c.activeShots--;
        if (tail)
        {
            tail.transform.parent = null;
            tail.gameObject.SetActive(true);
        }
        sp.SetDead();
    }

    /// <summary>
    /// Score stored in smallestAngle for an accepted ship: mass under mass priority, distance
    /// otherwise.
    /// </summary>
    float GetTargetPriorityStat()
    {
        switch (targetPriority)
        {
            case TargetPriority.mass:
                return mass;
            case TargetPriority.distance:
                return dist;
            case TargetPriority.shards:
            default:
                return dist;
        }
    }
    /// <summary>
    /// Compares the current candidate with smallestAngle: the heavier ship wins under mass, the
    /// nearer ship wins under distance, and shards always accepts.
    /// </summary>
    bool IsBetterTarget()
    {
        switch (targetPriority)
        {
            case TargetPriority.mass:
                return mass > smallestAngle;
            case TargetPriority.distance:
                return dist < smallestAngle;
            case TargetPriority.shards:
                return true;
        }
        return true;
    }

    /// <summary>
    /// Forward speed is 40 times the curve value, so a curve value of 0.5 gives 20 along
    /// transform.forward. Search runs only while unprimed and while simulateProjectile is set.
    /// </summary>
    public override Vector3 SpeedAdjust()
    {
        newSpeed = transform.forward * 40 * speedOverLifeTime.Evaluate(timeAlive / primeTime);
        if (!primed && timeAlive > primeTime * lockOnDelayMult && simulateProjectile)
        {
            TryToGetTarget();
        }
        if (speedOnLockOn && target)
            newSpeed += (target.transform.TransformPoint(targetError) - transform.position).normalized * lockOnSpeed;
        return newSpeed;
    }
    /// <summary>
    /// Mass and distance priorities search ships; shards searches deployable targets.
    /// </summary>
    void TryToGetTarget()
    {
        switch (targetPriority)
        {
            case TargetPriority.mass:
            case TargetPriority.distance:
                GetShipTarget();
                break;
            case TargetPriority.shards:
                GetDroneTarget();
                break;
        }
    }
    /// <summary>
    /// Evaluates at most one ship every targetCheckTime calls. smallestAngle is reset on each call,
    /// to -1000 for mass and to 1000000 for distance.
    /// </summary>
    void GetShipTarget()
    {
        if (tail && !tail.gameObject.activeSelf)
        { tail.gameObject.SetActive(true); }
        switch (targetPriority)
        {
            case TargetPriority.mass:
                smallestAngle = -1000;
                break;
            case TargetPriority.distance:
                smallestAngle = 1000000;
                break;
        }
        targetCheckTimer++;
        // The ship list is copied when the index is 0, and the index moves on before use. With
        // four ships the checks go to indices 1, 2, 3 and 0, and the check after landing on 0
        // takes a new copy. With one ship every check copies again and uses index 0.
        if (targetCheckTimer % targetCheckTime == 0)
        {
            if (lastCheckedTarget == 0)
            {
                potentialTargets = GMData.GMDataScript.allAirships.ToArray();
            }
            if (potentialTargets.Length == 0)
                return;

            lastCheckedTarget++;
            lastCheckedTarget %= potentialTargets.Length;

            if (potentialTargets.Length != 0)
            {
                shipManager currentEval = potentialTargets[Mathf.Clamp(lastCheckedTarget, 0, potentialTargets.Length - 1)];

                if (currentEval)
                {
                    if (c.shipMan.VerifyTarget(currentEval, false, false))
                    {
                        angle = Vector3.Angle(Vector3.Normalize(currentEval.GetWorldCOM(Vector3.zero) - transform.position), transform.forward);
                        // Distance runs to the ship's origin minus half its berth, so larger ships
                        // count as nearer; the angle uses the world centre of mass.
                        dist = (transform.position - currentEval.transform.position).magnitude - currentEval.sProps.berth / 2;
                        mass = currentEval.rb.mass;
                        if (dist < minRange)
                            dist = maxRange;
                        if (dist <= maxRange && angle < maxAngle && IsBetterTarget())
                        {
                            if (checkVisibility)
                            {
                                // Casts toward six points offset by the ship's size along its
                                // local up, right and forward axes, in both directions; the ship
                                // is visible if any line is clear. The non-short-circuit | runs
                                // all six casts. With checkVisibility off, visible keeps its last
                                // value, which starts as true.
                                visible = !Physics.Linecast(transform.position, currentEval.transform.position + currentEval.transform.rotation * (currentEval.sProps.size.y * Vector3.up), visibilityLayerMask)
                                    | !Physics.Linecast(transform.position, currentEval.transform.position + currentEval.transform.rotation * (-currentEval.sProps.size.y * Vector3.up), visibilityLayerMask)
                                    | !Physics.Linecast(transform.position, currentEval.transform.position + currentEval.transform.rotation * (currentEval.sProps.size.x * Vector3.right), visibilityLayerMask)
                                    | !Physics.Linecast(transform.position, currentEval.transform.position + currentEval.transform.rotation * (-currentEval.sProps.size.x * Vector3.right), visibilityLayerMask)
                                    | !Physics.Linecast(transform.position, currentEval.transform.position + currentEval.transform.rotation * (currentEval.sProps.size.z * Vector3.forward), visibilityLayerMask)
                                    | !Physics.Linecast(transform.position, currentEval.transform.position + currentEval.transform.rotation * (-currentEval.sProps.size.z * Vector3.forward), visibilityLayerMask);
                            }
                            if (visible)
                            {
                                smallestAngle = currentEval.sProps.engineCount <= 0 ? 0 : GetTargetPriorityStat();
                                target = currentEval.transform;
                                targetSM = currentEval;
                                // Setting primed stops SpeedAdjust from searching again, so the
                                // block below runs on the call that makes the lock.
                                primed = true;
                            }
                        }
                    }
                }
            }
        }
        if (target)
        {
            if (speedOnLockOn)
                timeAlive = (lifeTime - lifeTimeAfterLock);
            // The aim point is a random engine's local position if the ship has engines, else a
            // random capacitor's, else a random spot on the width-by-length plane at local height
            // 0. Each foreach walks to the entry whose position matches randOffset.
            if (targetSM.sProps.engineCount > 0)
            {
                int randOffset = (c.RandomInt() % targetSM.sProps.engineCount);
                int j = 0;
                foreach (engine e in targetSM.sProps.engines)
                {
                    if (randOffset == j)
                    {
                        targetError = e.transform.localPosition;
                        break;
                    }
                    j++;
                }
            } else if (targetSM.capacitorCount > 0) {
                int randOffset = (c.RandomInt() % targetSM.capacitorCount);
                int j = 0;
                foreach (Capacitor e in targetSM.sProps.capacitors)
                {
                    if (randOffset == j)
                    {
                        targetError = e.transform.localPosition;
                        break;
                    }
                    j++;
                }
            }
            else
            {
                targetError = new Vector3(targetSM.sProps.width * (c.RandomFloat() - 0.5f), 0, targetSM.sProps.length * (c.RandomFloat() - 0.5f));
            }
        }
    }
    /// <summary>
    /// Picks the nearest deployable target with tagMask 1 on an allied team within maxRange.
    /// Squared distances are measured from the launching ship, not from the missile; maxRange 400
    /// admits squared distances below 160000.
    /// </summary>
    void GetDroneTarget()
    {
        float dist = float.MaxValue, sqrDist;
        float minDist = maxRange * maxRange;
        Vector3 p;
        DeployableTarget closestEval = null;

        foreach (DeployableTarget dt in CellManager.cellManager.GetCellData(sp.sm.currentCell).deployableTargets)
        {
            if (dt.tagMask == 1 && GMData.GMDataScript.AreTeamsAllied(dt.sp.sm.team, sp.sm.team))
            {
                p = dt.transform.position - sp.sm.transform.position;
                sqrDist = p.sqrMagnitude;
                if (sqrDist < minDist && sqrDist < dist)
                {
                    dist = sqrDist;
                    closestEval = dt;
                }
            }
        }

        if (closestEval)
        {
            primed = true;
            // Random per-axis offset scaled by 6 in the target's local space. targetSM stays null
            // on this path, so Turn skips lead prediction.
            targetError = (new Vector3(c.RandomFloat() - 0.5f, c.RandomFloat() - 0.5f, c.RandomFloat() - 0.5f) * 6);
            target = closestEval.transform;
        }
    }

    shipManager[] potentialTargets;
    int lastCheckedTarget;
    /// <summary>
    /// Counts GetShipTarget calls; a ship is evaluated when the count is a multiple of
    /// targetCheckTime.
    /// </summary>
    uint targetCheckTimer;
    readonly uint targetCheckTime = 3;
    /// <summary>
    /// Seconds Turn has accumulated since the last line-of-sight recheck; reset after each recheck.
    /// </summary>
    float visibilityCheckTimer = 0;
    readonly float visibilityCheckTime = 1;
    bool targetHidden;

    float angle;
    float dist;
    float mass;
    /// <summary>
    /// Holds the priority score of the last accepted ship.
    /// </summary>
    float smallestAngle;

    [SerializeField] bool speedOnLockOn;

    float dot;
    public enum TargetPriority
    {
        mass, distance, shards
    }

    Vector3 err;
    Vector3 turnForce;
    /// <summary>
    /// Returns a steering force perpendicular to the forward axis, pointing toward the aim point.
    /// Line of sight is rechecked once per visibilityCheckTime, and only while sm.qualityLevel is
    /// below 3; otherwise targetHidden keeps its last value.
    /// </summary>
    public override Vector3 Turn()
    {
        if (target && turnSpeed > 0 && simulateProjectile)
        {
            visibilityCheckTimer += Time.fixedDeltaTime;
            if (visibilityCheckTimer > visibilityCheckTime && sp.sm.qualityLevel < 3)
            {
                // The line stops 15 units short of the aim point, so colliders within that
                // distance of it do not count as cover.
                targetHidden = Physics.Linecast(transform.position, Vector3.MoveTowards(target.transform.TransformPoint(targetError), transform.position, 15), visibilityLayerMask);
                visibilityCheckTimer = 0;
            }
            if (targetHidden)
            {
                turnForce = Vector3.zero;
            } else
            {

            Vector3 v = target.TransformPoint(targetError);
            err = (v - transform.position);
            if (predictTargetDestination && targetSM)
            {
                // Leads the target by its point velocity times an estimated flight time, which is
                // distance divided by speed over delta time. With err 100, spd 40 and delta 0.02,
                // that is 100 / 2000 = 0.05 seconds of target motion.
                float spd = newSpeed.magnitude;
                if (spd > 0)
                    err += targetSM.rb.GetPointVelocity(v) * (err.magnitude / (spd / Time.deltaTime));
            }

            dot = Vector3.Angle(Vector3.Normalize(err), transform.forward);
            // The magnitude is the off-axis angle clamped to maxTurn, then scaled by turnSpeed and
            // the curve; a target 30 degrees off with maxTurn 20 gives 20.
            turnForce = Vector3.Normalize(Vector3.ProjectOnPlane(err, transform.forward)) * Mathf.Clamp(dot, 0, maxTurn);
            turnForce *= turnSpeed * speedOverLifeTime.Evaluate(timeAlive / primeTime);
            }
        }
        else
            turnForce = Vector3.zero;
        return turnForce;
    }

    /// <summary>
    /// Groups hit parts by ship and sends one request per ship with that ship's part numbers. If
    /// c.shipMan has a pilot, AI ships go through the auxiliary commands and player ships through
    /// their own commands plus a hit marker; otherwise only the server applies damage, with the
    /// shooter's team. The loop variable sp hides the field sp here.
    /// </summary>
    public override void HandleDamagePartTargets(HashSet<shipPart> selectTargets)
    {
        HashSet<shipManager> sms = new HashSet<shipManager>();
        int i;
        foreach (shipPart sp in selectTargets)
        {
            sms.Add(sp.sm);
        }

        List<shipPart> spList = new List<shipPart>(selectTargets);

        i = 0;
        foreach (shipManager root in sms)
        {
            List<shipPart> thisList = spList.FindAll(part => part.sm == root);
            int[] parts = new int[thisList.Count];
            i = 0;
            foreach (shipPart part in thisList)
            {
                parts[i] = part.partNum;
                i++;
            }

            if (c.shipMan.pilot)
            {
                if (c.shipMan.isAI)
                {
                    playercontrol.localPC.cmds.auxiliaryCommands.DamagePartsWithProjectile(root.gameObject, parts, this);
                }
                else
                {
                    playercontrol.localPC.cmds.DamagePartsWithProjectile(root.gameObject, parts, this);
                    CrosshairManager.crosshair.HitMarker(-1);
                }
            }
            else if (commands.cmds.isServer)
            {
                commands.cmds.DamageManyParts(root.gameObject, parts, this, c.shipMan.team);
            }
        }
    }
}
