/*
 * Flies one ship by writing throttle, turn and lift commands (fThrust, vTurn, uLift) into its
 * shipManager on each physics step. FixedUpdate runs only when the ship has authority, the match
 * has started and overrideAI is zero. It samples terrain, fires the fixed cannon groups, aims
 * turnable groups at the followed ship, and every timeUntilThink seconds lets SetNewShipToFollow
 * pick a target and a tactic before calling that tactic's per-step method. Setup methods queue
 * path requests with NavNetManager, and the waypoints in positionQueue are walked from high index
 * toward zero by CycleQueue. CalculateErrors has to run before moveToPoint and the match methods,
 * because they read the errors it stores.
 */
using System.Collections.Generic;
using UnityEngine;
public class AutoPilot : MonoBehaviour
{
    /// <summary>
    /// Set by PickCombatRole. SetNewShipToFollow switches on it to choose which tactic setup to
    /// call.
    /// </summary>
    [SerializeField] CombatRole combatRole;
    public bool IsCargoShip()
    {
        return (combatRole == CombatRole.cargoHauler);
    }
    /// <summary>
    /// Picks the per-step method that FixedUpdate's switch calls. The journey and returnHome
    /// tactics are exempt from the periodic ReconsiderTactics, so they end only from their own
    /// methods.
    /// </summary>
    [SerializeField] Tactic tactic;
    public enum CombatRole
    {
        brawler,
        sniper,
        turret,
        cargoHauler
    }
    public enum Tactic
    {
        none,
        travel,
        follow,
        circle,
        target,
        pass,
        retreat,
        journey,
        flee,
        reverse,
        returnHome,
    }
    /// <summary>
    /// Set by PickCombatRole when no fixed cannon is aimable. It turns on the vertical offset that
    /// ZDodge adds to every destination.
    /// </summary>
    private bool zDodge;

    public bool travelToDest;
    public bool followShip;
    private GameObject _shipToFollow;
    /// <summary>
    /// The followed ship's berth plus this ship's berth, refreshed by the shipToFollow setter. It
    /// is the orbit distance in circleTarget and scales the start offset in FindPathToPoint.
    /// </summary>
    private float berth;
    public shipManager shipToManage;
    public shipProps sProps;

    /// <summary>
    /// End point of the current path. Travel, Retreat and ReturnHome compare the ship's distance to
    /// it to decide between following waypoints and homing on it directly.
    /// </summary>
    public Vector3 desiredPosition;
    /// <summary>
    /// A direction relative to the ship, not a world point, that matchRotation and
    /// matchRotationMoving turn the flat heading toward. Start seeds it with the flat direction to
    /// the world origin.
    /// </summary>
    public Vector3 desiredRotationPoint;
    /// <summary>
    /// Destination minus position, including the ZDodge offset, written by CalculateErrors.
    /// </summary>
    private Vector3 posError;

    public bool goToNewDest;
    public bool findNewTarget;
    /// <summary>
    /// The waypoint being steered to, taken from positionQueue[queuePos] by CycleQueue.
    /// </summary>
    public Vector3 subDest;
    /// <summary>
    /// Change in posError since the previous CalculateErrors call. It is a per-step difference, not
    /// divided by time, so the D gains act per physics step.
    /// </summary>
    private Vector3 posErrorVelocity;
    public Rigidbody rb;


    private float turnModP;
    private float turnModV;
    /// <summary>
    /// Signed flat angle, in degrees, from the ship's heading to flatError. steerWithRudders uses
    /// its step-to-step change as the damping term.
    /// </summary>
    private float angleError;
    /// <summary>
    /// Heading error used by lookAtDestination, matchRotation and matchRotationMoving. They share
    /// lastAngleError2, so switching between them carries the derivative term over.
    /// </summary>
    private float angleError2;
    private float lastAngleError2;
    /// <summary>
    /// flatForward is refreshed at the end of CalculateErrors, so angleError is measured against
    /// the heading from the previous call.
    /// </summary>
    private Vector3 flatError, flatForward;
    /// <summary>
    /// Scales the direct force applied by cheat when the ship sits still near its destination.
    /// </summary>
    public float cheatKP;
    public float turnPGain = 0.1f;
    public float turnDGain = 5;
    /// <summary>
    /// Rudder, propeller-turn, thrust and lift PD gains. FindGains computes them and CopyGains can
    /// copy them from another pilot.
    /// </summary>
    public float rTurnPGain;
    public float rTurnDGain;
    public float liftKP;
    public float liftKD;
    public float thrustKP;
    public float thrustKD;
    public Transform destinationTran;
    /// <summary>
    /// CalculateErrors never lets a destination go below seaLevel - 3, and Hover pushes the hull up
    /// from this level.
    /// </summary>
    float seaLevel = 30;
    /// <summary>
    /// Order up, right, down, left. SpawnReinforcements starts at a random index and wraps with %
    /// 4, so all four neighbours are tried.
    /// </summary>
    Vector2Int[] cardinalDirections = new Vector2Int[] { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };


    /// <summary>
    /// Set once by Defeated. Afterwards SetNewShipToFollow sends non-turret ships to flee (or stops
    /// cargo ships), and Journey no longer breaks off for enemies.
    /// </summary>
    bool defeated;
    /// <summary>
    /// One-shot latch so each pilot spawns at most one wave of reinforcements.
    /// </summary>
    bool calledReinforcements;

    [System.Serializable]
    class WeaponGroupData
    {
        public bool aimable;
        public float range;
        public Vector3 location;
        /// <summary>
        /// Number of fixed cannons in the group. PickFavoriteBroadside favours groups with more of
        /// them.
        /// </summary>
        public int fp;
        public Vector3 direction;
        public bool adjustable;
        public Transform leadBarrel;
        public HashSet<shipPart> parts = new HashSet<shipPart>();
    }

    /// <summary>
    /// Ties the first Turnable cannon of a group to that cannon's projectile drop and speed, so Aim
    /// can raise the aim point to allow for the drop.
    /// </summary>
    public class TurnableWeaponGroup
    {
        Turnable leadTurnable;
        float pDrop;
        /// <summary>
        /// Speed squared and to the fourth power are cached by the constructor for the ballistic
        /// formula in Aim.
        /// </summary>
        float projectileSpeed2;
        float projectileSpeed4;
        public int group;

        /// <summary>
        /// Uses the low-angle ballistic solution atan((v² - sqrt(v⁴ - g(g·x² + 2·y·v²))) / (g·x))
        /// with g = pDrop. Example: v = 100, g = 10, x = 500, y = 0 gives sqrt(7.5e7) ≈ 8660, angle
        /// atan(1339.75/5000) ≈ 15°, so the aim point rises by about 134. The Max(0, …) keeps the
        /// root defined when the target is out of reach, leaving atan(v²/(g·x)).
        /// </summary>
        public void Aim(Vector3 targetPosition, Vector3 firingPosition)
        {
            if (pDrop > 0)
            {
                //find y difference in target and fire locations, then reset the y of the target location
                float yDifference = targetPosition.y - firingPosition.y;
                // Flattening the target's height makes the next distance purely horizontal, which
                // the formula needs.
                targetPosition.y = firingPosition.y;
                //get the 2D distance between the guns and their target
                float distance = Vector3.Distance(targetPosition, firingPosition);
                //fun with math
                float angle = Mathf.Atan((projectileSpeed2 - Mathf.Sqrt(Mathf.Max(0f, projectileSpeed4 - pDrop * (pDrop * distance * distance + (2 * yDifference * projectileSpeed2))))) / (pDrop * distance));
                //find how much we need to offset the target
                float offset = distance * Mathf.Tan(angle);
                //offset target position so gravity will bring it down to the intended height
                targetPosition = new Vector3(targetPosition.x, firingPosition.y + offset, targetPosition.z);
            }
            // The direction is normalized. With no drop (pDrop ≤ 0) the turret points straight at
            // the target.
            leadTurnable.AdjustAI((targetPosition - firingPosition).normalized);
        }
        public TurnableWeaponGroup(Turnable t, float drop, float speed)
        {
            leadTurnable = t;
            pDrop = drop;
            projectileSpeed2 = speed * speed;
            projectileSpeed4 = projectileSpeed2 * projectileSpeed2;
        }
    }

    /// <summary>
    /// Entries stay null until PrepFixedWeapons runs. FireFixedWeapons, RecalculateGroupFP and
    /// PickFavoriteBroadside read every entry, so they depend on that call.
    /// </summary>
    WeaponGroupData[] weaponGroupDatas = new WeaponGroupData[4];
    /// <summary>
    /// Holds at most one entry per group, because PrepFixedWeapons stops at the first Turnable
    /// cannon in each group, so there are at most four.
    /// </summary>
    List<TurnableWeaponGroup> turnableWeaponGroups = new List<TurnableWeaponGroup>();

    /// <summary>
    /// Base values and derivative multipliers that FindGains scales by drag and actuator strength.
    /// </summary>
    public float rTurnPGainStart;
    public float rTurnDMult;
    public float turnPGainStart;
    public float turnDMult;
    public float thrustPGainStart;
    public float thrustDMult;
    public float liftPGainStart;
    public float liftDMult;

    /// <summary>
    /// Height of the ground hit by the downward ray, refreshed every 16th step by GetElevation.
    /// </summary>
    private float terrainElevation = 30;
    /// <summary>
    /// Integer average of weapon ranges from PickCombatRole, so the division truncates. It is 150
    /// when there are no guns.
    /// </summary>
    private int effectiveRange;
    private Vector3 targetDistance;
    /// <summary>
    /// Start sets this to the yaw that turns forward onto (right + back), which is 135°.
    /// SetupRetreat applies it to the direction toward the target.
    /// </summary>
    Quaternion flankRotation = Quaternion.identity;
    /// <summary>
    /// Cell coordinates that Journey keeps re-pathing toward at y = 150.
    /// </summary>
    public Vector2Int journeyTarget = Vector2Int.zero;

    /// <summary>
    /// Step counter. FireFixedWeapons does its work only on every fourth call.
    /// </summary>
    private int fixedWeaponDelay;
    /// <summary>
    /// Start adds 0–4 at random so ships do their raycast batches on different steps.
    /// </summary>
    private uint elevationTimer = 0;
    private float terrainIncline;
    private RaycastHit hitData;
    /// <summary>
    /// Rotation that carries the chosen group's local direction onto forward. The paired vector is
    /// that group's average local position.
    /// </summary>
    Quaternion favoredBroadsideRotation = Quaternion.identity;
    Vector3 favoredBroadsidePosition = Vector3.zero;
    private float stratTimer;
    private float lastLADAngle;
    /// <summary>
    /// Setting a ship also recomputes berth from both ships' props and sets followBoat flags. The
    /// value must have a shipProps component, and shipToManage must already be assigned.
    /// </summary>
    public GameObject shipToFollow
    {
        get
        {
            return _shipToFollow;
        }
        set
        {
            _shipToFollow = value;
            if (value != null)
            {
                berth = value.GetComponent<shipProps>().berth + shipToManage.sProps.berth;
                followShip = true;
                return;
            }
            followShip = false;
            return;
        }
    }
    /// <summary>
    /// Start doubles this when there is no CellManager. FindTargetShip ignores ships farther away
    /// than this.
    /// </summary>
    float maxAggroRange = 800;
    int visibilityLayerMask = 0b100000000000000000000001;
    /// <summary>
    /// Seconds since the last rethink, advanced in FixedUpdate and compared with timeUntilThink.
    /// Start adds 0–2 (integer Random.Range) so rethinks are staggered.
    /// </summary>
    [SerializeField] float pathingTimer = 5;
    /// <summary>
    /// Waypoints of the current path. Index 0 is the last one reached, because CycleQueue counts
    /// queuePos down.
    /// </summary>
    public Vector3[] positionQueue;
    public int queuePos;
    /// <summary>
    /// Length of the projected heading in circleTarget. Only its direction matters there, for
    /// choosing which way to orbit.
    /// </summary>
    float lead = 30;
    Vector3 flatPerp = Vector3.zero;
    /// <summary>
    /// Multiplied in with Vector3.Scale to drop the y component.
    /// </summary>
    Vector3 flatMask = new Vector3(1, 0, 1);
    /// <summary>
    /// Bounds for the ZDodge offset. PickCombatRole narrows one of them according to where the
    /// turrets sit.
    /// </summary>
    float zDodgeBottom = float.MinValue;
    float zDodgeTop = float.MaxValue;
    /// <summary>
    /// Height of anything overhead within 200 units. It is 1000 when the upward ray hits nothing.
    /// </summary>
    float cielingHeight = 1000;
    /// <summary>
    /// Seconds between rethinks. Each Setup method sets its own value, for example 20 for flee and
    /// 10 for retreat and reverse.
    /// </summary>
    float timeUntilThink = 6;
    /// <summary>
    /// The shipManager of shipToFollow, kept in step with it by SetNewShipToFollow. FixedUpdate
    /// aims turnable groups at its centre of mass.
    /// </summary>
    shipManager tShip;

    private void Start()
    {
        pathingTimer += Random.Range(0, 3);
        elevationTimer += (uint)Random.Range(0, 5);
        flankRotation = Quaternion.FromToRotation(Vector3.forward, (Vector3.right + Vector3.back).normalized);
        desiredPosition = transform.position;
        // Scale flattens the position, so the ship first turns to face the world origin on the
        // horizontal plane.
        desiredRotationPoint = -Vector3.Scale(transform.position, flatMask).normalized;
        if (CellManager.cellManager)
        {
            // When the CellManager moves the world origin, AdjustPathForCellSwap shifts every
            // stored world position by the same amount.
            CellManager.cellManager.CellShiftEventHandler += AdjustPathForCellSwap;
        }
        else
        {
            maxAggroRange *= 2;
        }
    }

    /// <summary>
    /// Adds the shift to every waypoint and to subDest, desiredPosition, endPos, startPos and
    /// stepStartPoint, so a path computed before the shift still lines up with the moved world.
    /// </summary>
    void AdjustPathForCellSwap(Vector3 shift)
    {
        for (int i = 0; i < positionQueue.Length; i++)
        {
            positionQueue[i] += shift;
        }
        subDest += shift;
        desiredPosition += shift;
        endPos += shift;
        startPos += shift;
        stepStartPoint += shift;
    }

    [SerializeField] public bool manualOverride;

    public Vector3 startPos;
    public Vector3 endPos;
    public bool waitingForPath;
    Vector3 stepStartPoint;
    float lastAngleError;
    Vector3 pointDownHeading;

    /// <summary>
    /// True in three cases: when this ship is aggressive, when sm is the assigned shipToAttack, or
    /// when either side carries a bounty (own bounty non-zero or the target's bounty positive).
    /// </summary>
    public bool VerifyTarget(shipManager sm)
    {
        if (shipToManage.targetingAggression == shipManager.TargetingAggression.aggressive)
        {
            return true;
        }
        if (sm == shipToAttack)
        {
            return true;
        }
        else
        {
            return ((shipToManage.bounty != 0) || (sm.bounty > 0));
        }
    }

    /// <summary>
    /// Allied teams are never targets. Otherwise the same bounty rule applies, using the team's
    /// teamBounty.
    /// </summary>
    public bool VerifyTeamTarget(int team)
    {
        if (GMData.GMDataScript.AreTeamsAllied(shipToManage.team, team))
        {
            return false;
        }
        return ((shipToManage.bounty != 0) || (GMData.GMDataScript.teamData[team].teamBounty > 0));
    }

    public void Defeated()
    {
        defeated = true;
        CallForReinforcements();
    }

    /// <summary>
    /// Only a fortress on the server that has not been cleaned up calls for reinforcements. The
    /// latch is set before spawning, so a second call does nothing even if the spawn gives up
    /// partway.
    /// </summary>
    public void CallForReinforcements()
    {
        if (sProps && sProps.fortress && shipToManage && shipToManage.isServer && !shipToManage.cleanedUp && !calledReinforcements)
        {
            calledReinforcements = true;
            SpawnReinforcements();
        }
    }

    /// <summary>
    /// Spawns only when the current cell is off the map or the cell reports nearby airships. A null
    /// roll from the spawn set means no spawn. The rolled reward becomes the newcomer's bounty.
    /// </summary>
    private void SpawnReinforcements()
    {
        if (CellManager.cellManager)
        {
            if (CellManager.CellOnMap(shipToManage.currentCell) == false || CellManager.cellManager.cellPropsGrid[shipToManage.currentCell.x, shipToManage.currentCell.y].GetNearbyAirships() > 0)
            {
                SaveData3 ssd = CellData.ShipSpawn.RollOnSpawnSet(CellManager.cellManager.universalAirshipSpawns, out int reward);
                if (ssd != null)
                {
                    if (CellManager.CellOnMap(shipToManage.currentCell))
                    {
                        int offset = Random.Range(0, 4);
                        CellData cellData = null;
                        Vector2Int dir = Vector2Int.right;

                        // Stops at the first existing neighbour with no ships in it. If every
                        // neighbour is occupied, the last one checked is used, and only a missing
                        // cell makes the method return.
                        for (int i = 0; i < 4; i++)
                        {
                            dir = cardinalDirections[(i + offset) % 4];
                            cellData = CellManager.cellManager.GetCellDataSafe(shipToManage.currentCell + dir);
                            if (cellData && cellData.shipsInCellCount <= 0 && cellData)
                            {
                                break;
                            }
                        }
                        if (!cellData)
                        {
                            return;
                        }
                        Vector3 direction;
                        Vector3 spawnLocation;
                        if (cellData.genericSafeSpawnPoint)
                        {
                            spawnLocation = cellData.genericSafeSpawnPoint.position;
                            direction = spawnLocation - transform.position;
                            direction.y = 0;
                        }
                        else
                        {
                            // With no safe spawn point, the ship is placed one 1024-unit cell past
                            // the neighbour, relative to the CellManager's current cell. Example:
                            // own cell (3,4), manager cell (3,3), direction right gives
                            // (0,30,1024) + (1024,0,0) = (1024,30,1024).
                            direction = new Vector3(dir.x * 1024f, 0, dir.y * 1024f);
                            spawnLocation = (new Vector3((shipToManage.currentCell.x - CellManager.cellManager.currentCell.x) * 1024f, 30f, (shipToManage.currentCell.y - CellManager.cellManager.currentCell.y) * 1024f)) + direction;
                            if (!cellData.emptyCell)
                            {
                                spawnLocation.y = GMData.GMDataScript.ceilingStart;
                            }
                        }

                        // LookRotation(-direction) makes the reinforcement face back toward the
                        // calling ship. It then gets the rolled bounty, is called to this cell,
                        // and receives the same buffs.
                        shipManager reinforcement = AirshipGenerator.AsyncFileToShip(ssd, spawnLocation, Quaternion.LookRotation(-direction), commands.cmds, 7, shipToManage.team, true).GetComponent<shipManager>();
                        reinforcement.GiveBounty(reward);
                        reinforcement.RpcCallToCell(shipToManage.currentCell.x, shipToManage.currentCell.y);
                        reinforcement.ServerBuffShip(shipToManage.dmgBuff, shipToManage.buffEffect, shipToManage.hpBuff);
                    }
                }
            }
        }

    }

    public void Disarmed()
    {
    }

    /// <summary>
    /// Each P gain is its base value times drag, divided by the actuator strength, and each D gain
    /// is the P gain times its multiplier. Example: turnPGainStart 2, PropellorTorque 100,
    /// angularDrag 0.5 gives turnPGain 0.01, and turnDMult 50 gives turnDGain 0.5. shipToManage and
    /// rb are looked up from the root when not yet set.
    /// </summary>
    public void FindGains()
    {

        if (shipToManage == null)
        {
            shipToManage = transform.root.GetComponent<shipManager>();
            rb = shipToManage.rb;
        }
        rTurnPGain = rTurnPGainStart / shipToManage.sProps.rudderTorque * rb.angularDrag;
        rTurnDGain = rTurnPGain * rTurnDMult;
        turnPGain = turnPGainStart / shipToManage.sProps.PropellorTorque * rb.angularDrag;
        turnDGain = turnPGain * turnDMult;
        thrustKP = thrustPGainStart / shipToManage.sProps.PropellorThrust * rb.drag;
        thrustKD = thrustKP * thrustDMult;
        liftKP = liftPGainStart / shipToManage.sProps.ballastThrust * rb.drag;
        liftKD = liftKP * liftDMult;
    }

    /// <summary>
    /// Copies only the computed gains, not the base values or multipliers, so FindGains on this
    /// pilot would recompute from its own bases.
    /// </summary>
    public void CopyGains(AutoPilot a)
    {
        turnPGain = a.turnPGain;
        turnDGain = a.turnDGain;
        rTurnPGain = a.rTurnPGain;
        rTurnDGain = a.rTurnDGain;
        liftKP = a.liftKP;
        liftKD = a.liftKD;
        thrustKP = a.thrustKP;
        thrustKD = a.thrustKD;
    }


    /// <summary>
    /// Registered by PrepFixedWeapons as the disable and rebuild callback of every cannon part. It
    /// sets each group's fp to the number of parts in that group's set.
    /// </summary>
    public void RecalculateGroupFP()
    {
        int groupIndex = 0;
        foreach (WeaponGroupData wgd in weaponGroupDatas)
        {
            wgd.fp = 0;
            foreach (shipPart sp in wgd.parts)
            {
                wgd.fp += 1;
            }
            groupIndex += 1;
        }
    }

    /// <summary>
    /// effectiveRange becomes the average over turrets and fixed cannons. The role is then checked
    /// in order: turret (no propeller thrust), then cargoHauler (any cargo capacity), then sniper
    /// (effectiveRange above 290), else brawler.
    /// </summary>
    public void PickCombatRole()
    {
        int aimableGuns = 0;
        int totalGuns = 0;
        float turretFP = 0;
        foreach (turret t in shipToManage.sProps.turrets)
        {
            effectiveRange += t.effectiveRange;
            totalGuns++;
            // Each turret's fp counts positive above the ship's origin and negative below it.
            turretFP += Mathf.Sign(t.transform.localPosition.y) * t.sp.props.fp;

        }
        //slight adjustments to make these turret's dodge vertically...
        if (turretFP > 100)
        {
            // Example: turretFP 150 sets the bottom bound to 1, so ZDodge always lifts the ship
            // above its target. A sum below 100 sets the top bound to -1, keeping the ship below
            // instead. Exactly 100 changes neither bound.
            zDodgeBottom = 1f;
        }
        else if (turretFP < 100)
        {
            zDodgeTop = -1f;
        }
        foreach (fixedCannon f in shipToManage.sProps.fixedCannons)
        {
            effectiveRange += f.aiRange;
            totalGuns++;
            if (f.aimable)
            {
                aimableGuns++;
            }
        }
        if (aimableGuns == 0)
        {
            zDodge = true;
        }
        if (totalGuns > 0)
        {
            effectiveRange /= totalGuns;
        }
        else
        {
            effectiveRange = 150;
        }



        if (shipToManage.sProps.PropellorThrust <= 0)
        {
            combatRole = CombatRole.turret;
            return;
        }
        if (shipToManage.sProps.cargoCapacity > 0)
        {
            combatRole = CombatRole.cargoHauler;
            shipManager target = null;
            float closestDist = float.MaxValue;
            float candidateDist = 0;
            // Picks the nearest ship, by squared distance, that is neither AI nor
            // server-distributed.
            foreach (shipManager sm in GMData.GMDataScript.allAirships)
            {
                if (!sm.isAI && !sm.serverDistributed)
                {
                    candidateDist = (transform.position - sm.transform.position).sqrMagnitude;
                    if (candidateDist < closestDist)
                    {
                        closestDist = candidateDist;
                        target = sm;
                    }
                }
            }

            if (target)
            {
                // Offsets the target's relative position 400 units along its heading (or along +x
                // when it is still), then stretches that direction out to 30000 units and converts
                // it to a cell for the journey.
                Vector3 nearbySpot = target.transform.position - transform.position;
                if (target.rb.velocity != Vector3.zero)
                {
                    nearbySpot += target.rb.velocity.normalized * 400;
                }
                else
                {
                    nearbySpot += Vector3.right * 400;
                }
                nearbySpot = nearbySpot.normalized * 30000;
                var p = CellManager.cellManager.GetCellOfPosition(nearbySpot);

                // Only clients set up the journey from here. Without a candidate ship, the fixed
                // cell (5, 30) is used.
                if (shipToManage.isClient)
                {
                    SetupJourney(p.x, p.y);
                }
            }
            else
            {
                //set journey to safe location away from players
                if (shipToManage.isClient)
                {
                    SetupJourney(5, 30);
                }
            }
            return;
        }
        if (effectiveRange > 290)
        {
            combatRole = CombatRole.sniper;
            return;
        }
        combatRole = CombatRole.brawler;
    }

    /// <summary>
    /// Builds the four groups from the ship's cannon sets and averages them over the parts that
    /// carry a fixedCannon. Non-empty groups start their direction at zero, so the preset direction
    /// survives only in empty groups.
    /// </summary>
    public void PrepFixedWeapons()
    {
        //prepare data for each of the fixed weapon groups
        weaponGroupDatas[0] = new WeaponGroupData() { parts = shipToManage.sProps.portsideCannons, direction = Vector3.right };
        weaponGroupDatas[1] = new WeaponGroupData() { parts = shipToManage.sProps.starboardCannons, direction = Vector3.right };
        weaponGroupDatas[2] = new WeaponGroupData() { parts = shipToManage.sProps.forwardCannons, direction = Vector3.left };
        weaponGroupDatas[3] = new WeaponGroupData() { parts = shipToManage.sProps.aftCannons, direction = Vector3.left };
        int groupIndex = 0;
        foreach (WeaponGroupData wgd in weaponGroupDatas)
        {
            bool found = false;

            int fp = wgd.parts.Count;
            if (fp > 0)
            {
                wgd.fp = 0;
                wgd.direction = Vector3.zero;
            }
            foreach (shipPart sp in wgd.parts)
            {
                fixedCannon fc = sp.GetComponent<fixedCannon>();
                if (fc)
                {
                    wgd.aimable = wgd.aimable || fc.aimable;
                    // Range, direction and position are summed here and divided by the cannon
                    // count after the loop. Example: two cannons with aiRange 200 and 300 give a
                    // group range of 250.
                    wgd.range += fc.aiRange;
                    sp.SubscribeDisableRebuild(RecalculateGroupFP, RecalculateGroupFP);
                    wgd.fp += 1;
                    // Barrels fire along their negative forward axis, so that axis is stored in
                    // ship-local space.
                    wgd.direction += shipToManage.transform.InverseTransformDirection(-fc.barrel.transform.forward);
                    wgd.location += fc.transform.localPosition;

                    // Only the first Turnable cannon in each group gets a TurnableWeaponGroup. Its
                    // barrel becomes the group's lead barrel, and the group is marked adjustable.
                    if (!found && fc.GetComponent<Turnable>())
                    {
                        found = true;
                        TurnableWeaponGroup twg = new TurnableWeaponGroup(fc.GetComponent<Turnable>(), fc.p.drop, fc.p.speed);
                        turnableWeaponGroups.Add(twg);
                        twg.group = groupIndex;
                        wgd.adjustable = true;
                        wgd.leadBarrel = fc.barrel.transform;
                    }
                }
                else
                {
                    // Parts without a fixedCannon are taken out of the divisor so they do not
                    // dilute the averages.
                    fp--;
                }
            }

            if (fp > 0)
            {
                wgd.direction /= fp;
                wgd.range /= fp;
                wgd.location /= fp;

            }


            groupIndex++;
        }

    }

    /// <summary>
    /// Indices 0–3 map to port, starboard, forward and aft fire flags. Any other index is ignored.
    /// </summary>
    void SetGroupState(int g, bool s)
    {
        switch (g)
        {
            case 0:
                shipToManage.firePort = s;
                return;
            case 1:
                shipToManage.fireStarboard = s;
                return;
            case 2:
                shipToManage.fireForward = s;
                return;
            case 3:
                shipToManage.fireAft = s;
                return;
        }
    }

    /// <summary>
    /// For each group, scans targets that pass VerifyTarget. The first one in the firing window
    /// sets the flag and breaks out; otherwise the flag ends up false.
    /// </summary>
    public void FireFixedWeapons()
    {
        fixedWeaponDelay++;
        if (fixedWeaponDelay % 4 == 0)
        {
            for (int i = 0; i < 4; i++)
            {
                WeaponGroupData wgd = weaponGroupDatas[i];
                foreach (shipManager sm in GMData.GMDataScript.allAirships)
                {
                    if (sm && shipToManage.VerifyTarget(sm))
                    {
                        targetDistance = sm.transform.position - transform.position;
                        if (wgd.adjustable)
                        {
                            // Clamping to range and subtracting that length along the barrel's
                            // firing axis gives the target's miss distance from the shot line.
                            // Example: a target 100 away straight down the barrel misses by 0 and
                            // fires. Beyond range, the shot point stops at range length, so the
                            // miss grows.
                            Vector3 clampedTargetDistance = Vector3.ClampMagnitude(targetDistance, wgd.range);
                            Vector3 trueAltitude = targetDistance - clampedTargetDistance.magnitude * -wgd.leadBarrel.forward;
                            if (trueAltitude.magnitude < sm.sProps.berth * 1.25f)
                            {
                                SetGroupState(i, true);
                                break;
                            }
                            SetGroupState(i, false);
                        }
                        else if (wgd.aimable)
                        {
                            Vector3 clampedTargetDistance = Vector3.ClampMagnitude(targetDistance, wgd.range);
                            // The same miss test for aimable groups, using the group's averaged
                            // direction turned into world space.
                            Vector3 trueAltitude = targetDistance - clampedTargetDistance.magnitude * transform.TransformDirection(wgd.direction);

                            if (trueAltitude.magnitude < sm.sProps.berth * 1.25f)
                            {
                                SetGroupState(i, true);
                                break;
                            }
                            SetGroupState(i, false);
                        }
                        else
                        {
                            // Groups that are neither adjustable nor aimable fire on distance
                            // alone.
                            if (targetDistance.magnitude < wgd.range)
                            {
                                SetGroupState(i, true);
                                break;
                            }
                            SetGroupState(i, false);
                        }
                    }
                }

            }
        }
    }

    /// <summary>
    /// Runs a 16-step cycle. Step 0 casts down for terrain, step 8 does nothing, and the other
    /// fourteen steps cast up for the ceiling. Each ray reaches 200 units on layer mask 1.
    /// </summary>
    private void GetElevation()
    {
        elevationTimer++;
        if (elevationTimer % 16 == 0)
        {
            //floor batch
            if (Physics.Raycast(transform.position, Vector3.down, out hitData, 200f, 1))
            {
                Vector3 vector = hitData.point;
                terrainElevation = vector.y;
                Vector3 normal = hitData.normal;
                // 57.29578 converts radians to degrees. The incline is the slope angle minus 10,
                // clamped to 0–90, so a 30° slope gives 20 and slopes up to 10° give 0.
                terrainIncline = Mathf.Clamp(Mathf.Acos(normal.y) * 57.29578f - 10, 0f, 90f);
            }
            else
            {
                terrainElevation = 0;
                terrainIncline = 0;
            }
            return;
        }
        if (elevationTimer % 16 == 8)
        {
            return;
        }
        //ceiling batch
        if (Physics.Raycast(transform.position, Vector3.up, out hitData, 200f, 1))
        {
            cielingHeight = hitData.point.y;
        }
        else
        {
            cielingHeight = 1000;
        }
    }

    private void ReconsiderTactics()
    {
        // Resetting the timer and passing null makes SetNewShipToFollow search for a new target
        // with FindTargetShip.
        if (pathingTimer > timeUntilThink)
        {
            pathingTimer = 0;
            SetNewShipToFollow(null);
        }
    }

    private void FixedUpdate()
    {
        if (shipToManage.HasAuthority() && GMData.GMDataScript.matchStarted && shipToManage.overrideAI == 0)
        {
            GetElevation();
            // A tracked transform overrides everything, including weapons and tactics. The ship
            // just flies to it.
            if (trackTransform)
            {
                CalculateErrors(trackTransform.position);
                moveToPoint(trackTransform.position);
                return;
            }
            FireFixedWeapons();
            if (shipToFollow)
            {
                // Aiming uses tShip, which SetNewShipToFollow assigns together with shipToFollow.
                foreach (TurnableWeaponGroup twg in turnableWeaponGroups)
                {
                    Vector3 firingPosition = shipToManage.transform.TransformPoint(weaponGroupDatas[twg.group].location);
                    Vector3 targetPosition = tShip.rb.worldCenterOfMass;
                    twg.Aim(targetPosition, firingPosition);
                }
            }
            pathingTimer += Time.fixedDeltaTime;
            // Journey and returnHome are neither reconsidered nor idled when there is no target,
            // so they keep flying toward their cell.
            if ((tactic != Tactic.journey) && (tactic != Tactic.returnHome))
            {
                ReconsiderTactics();
                if (!shipToFollow)
                {
                    Idle();
                    return;
                }
            }

            switch (tactic)
            {
                case Tactic.none:
                    Brake();
                    return;
                case Tactic.travel:
                    Travel();
                    return;
                case Tactic.follow:
                    Follow();
                    return;
                case Tactic.circle:
                    Circle();
                    return;
                case Tactic.target:
                    Target();
                    return;
                case Tactic.pass:
                    Pass();
                    return;
                case Tactic.retreat:
                    Retreat();
                    return;
                case Tactic.journey:
                    Journey();
                    return;
                case Tactic.flee:
                    Flee();
                    return;
                case Tactic.reverse:
                    Reverse();
                    return;
                case Tactic.returnHome:
                    ReturnHome();
                    break;
            }
        }
    }


    /// <summary>
    /// Scores each aimable group by the angle between its world direction and the direction to
    /// where the target will be in one second, minus fp × 80. The lowest score wins. Example: 30°
    /// with one cannon scores -50, and 100° with two cannons scores -60, so the second group is
    /// chosen. If no group is aimable, group 0 is used.
    /// </summary>
    void PickFavoriteBroadside()
    {
        float maxDifference = float.MaxValue;
        int bestFitIndex = 0;
        int i = 0;
        Vector3 lookingForDirection = (shipToFollow.transform.position - transform.position + shipToFollow.GetComponent<Rigidbody>().velocity).normalized;

        for (i = 0; i < 4; i++)
        {
            WeaponGroupData wgd = weaponGroupDatas[i];
            if (wgd.aimable)
            {
                float rollTolerance = Vector3.Angle(lookingForDirection, transform.TransformDirection(wgd.direction)) - wgd.fp * 80f;
                if (rollTolerance < maxDifference)
                {
                    bestFitIndex = i;
                    maxDifference = rollTolerance;
                }
            }
        }
        // With flat directions, turning forward onto this rotation times the direction to the
        // target leaves the chosen group facing the target.
        favoredBroadsideRotation = Quaternion.FromToRotation(weaponGroupDatas[bestFitIndex].direction, Vector3.forward);
        favoredBroadsidePosition = weaponGroupDatas[bestFitIndex].location;
    }
    /// <summary>
    /// Flees to cell (5, 20) at height 150. The longer think time of 20 s keeps the flight from
    /// being reconsidered as often.
    /// </summary>
    void SetupFlee()
    {
        tactic = Tactic.flee;
        journeyTarget = new Vector2Int(5, 20);
        timeUntilThink = 20;
        Vector3 fleeDestination = CellManager.cellManager.WorldPositionOfCell(journeyTarget);
        fleeDestination.y = 150;
        FindPathToPoint(fleeDestination);
    }
    void Flee()
    {
        Travel();
    }
    public void SetupRetreat()
    {
        tactic = Tactic.retreat;
        timeUntilThink = 10;
        // Aims at a point 1.25 × effectiveRange from the ship, along the direction to the target
        // turned 135° by flankRotation. For effectiveRange 300 that is 375 units away.
        FindPathToPoint(transform.position + flankRotation * (shipToFollow.transform.position - transform.position).normalized * effectiveRange * 1.25f);
    }
    /// <summary>
    /// Follows waypoints while more than 30 units from desiredPosition, and advances to the next
    /// waypoint within 25 units of the current one. Near the end it homes on desiredPosition
    /// directly.
    /// </summary>
    public void Retreat()
    {
        if ((desiredPosition - transform.position).magnitude > 30)
        {
            CalculateErrors(subDest);
            moveToPoint(subDest);
            if (queuePos > 0 && posError.magnitude < 25)
            {
                CycleQueue();
            }
            return;
        }
        else
        {
            CalculateErrors(desiredPosition);
            moveToPoint(desiredPosition);
            pathingTimer = 7;
            return;
        }
    }

    public void SetupJourney(int x, int y)
    {
        tactic = Tactic.journey;
        timeUntilThink = 6;
        journeyTarget.x = x;
        journeyTarget.y = y;
        Vector3 fleeDestination = CellManager.cellManager.WorldPositionOfCell(journeyTarget);
        fleeDestination.y = 150;
        // FindPathToPoint returns false while an earlier path request is still waiting, and then
        // the journey keeps its old path.
        if (!FindPathToPoint(fleeDestination))
        {
            Debug.Log("Could not set up journey");
        }
    }

    /// <summary>
    /// Every 10 s, breaks off to travel when an enemy is within 600 units, unless the ship is
    /// defeated or hauls cargo. A defeated cargo ship stops. Otherwise it re-requests a path to the
    /// same cell.
    /// </summary>
    public void Journey()
    {
        Travel();
        if (pathingTimer > 10)
        {
            pathingTimer = 0;
            if ((CheckForNearbyEnemies() && !defeated) && combatRole != CombatRole.cargoHauler)
            {
                tactic = Tactic.travel;
                return;
            }
            else if (combatRole == CombatRole.cargoHauler && defeated)
            {
                tactic = Tactic.none;
                return;
            }
            Vector3 fleeDestination = CellManager.cellManager.WorldPositionOfCell(journeyTarget);
            fleeDestination.y = 150;
            FindPathToPoint(fleeDestination);
        }
    }

    /// <summary>
    /// Compares team numbers only, so ships on allied teams also count.
    /// </summary>
    public bool CheckForNearbyEnemies()
    {
        foreach (shipManager sm in GMData.GMDataScript.allAirships)
        {
            if (sm.team != shipToManage.team)
            {
                if ((sm.transform.position - transform.position).magnitude < 600)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public void SetupReverse()
    {
        timeUntilThink = 10;
        tactic = Tactic.reverse;
    }

    /// <summary>
    /// Full reverse with no turning, while Hover keeps the hull off terrain and below the ceiling.
    /// It lasts until the next rethink, 10 s after SetupReverse.
    /// </summary>
    public void Reverse()
    {
        shipToManage.fThrust = -1;
        shipToManage.vTurn = 0;
        shipToManage.uLift = Mathf.Clamp(Hover(), -1, 1);
    }

    public void SetupReturnHome()
    {
        tactic = Tactic.returnHome;
        GetPathHome();
    }

    /// <summary>
    /// Requests a path to the defended cell at y 150. Watercraft keep their own height.
    /// waitingForPath allows one pending request at a time.
    /// </summary>
    void GetPathHome()
    {
        if (!waitingForPath)
        {
            waitingForPath = true;
            startPos = transform.position;
            endPos = CellManager.cellManager.WorldPositionOfCell(cellToDefend);
            endPos.y = 150;
            if (shipToManage.waterCraft)
            {
                endPos.y = startPos.y;
            }
            NavNetManager.navNetManager.AddToQueue(this);
        }
    }

    /// <summary>
    /// Same waypoint following as Travel, but with a 100-unit arrival radius and a fresh path
    /// request every 12 s. On arrival, SetNewShipToFollow chooses what to do next.
    /// </summary>
    public void ReturnHome()
    {
        if ((desiredPosition - transform.position).magnitude > 100)
        {
            CalculateErrors(subDest);
            moveToPoint(subDest);
            if (queuePos > 0 && posError.magnitude < 25)
            {
                CycleQueue();
            }
            if (pathingTimer > 12)
            {
                pathingTimer = 0;
                GetPathHome();
            }
            return;
        }
        SetNewShipToFollow(null);
    }

    public void SetupTravel()
    {
        tactic = Tactic.travel;
        timeUntilThink = 6;
        FindPathToShip();
    }

    /// <summary>
    /// Beyond 30 units from the path end, the ship steers to the current waypoint and moves to the
    /// next one within 25 units while any remain. Closer than that, it homes on desiredPosition.
    /// </summary>
    public void Travel()
    {
        if ((desiredPosition - transform.position).magnitude > 30)
        {
            CalculateErrors(subDest);
            moveToPoint(subDest);
            if (queuePos > 0 && posError.magnitude < 25)
            {
                CycleQueue();
            }
            return;
        }
        CalculateErrors(desiredPosition);
        moveToPoint(desiredPosition);
    }

    public void SetupTarget()
    {
        PickFavoriteBroadside();
        timeUntilThink = 6;
        tactic = Tactic.target;
    }

    /// <summary>
    /// Holds position with zero forward thrust, matches the target's height and turns the favoured
    /// broadside toward it.
    /// </summary>
    public void Target()
    {
        CalculateErrors(shipToFollow.transform.position);
        shipToManage.fThrust = 0;
        matchDestinationHeight();
        desiredRotationPoint = favoredBroadsideRotation * (shipToFollow.transform.position - transform.position).normalized;
        matchRotation();
    }

    public void Follow()
    {
    }

    public void SetupPass()
    {
        PickFavoriteBroadside();
        timeUntilThink = 6;
        tactic = Tactic.pass;
    }

    /// <summary>
    /// When CanMatchHeight fails for the target's y, the ship circles instead. When the target lies
    /// outside the ±500 box, the ship holds and targets. Otherwise it runs at full thrust toward a
    /// point offset by the favoured group's position, turning so that group faces the target.
    /// </summary>
    public void Pass()
    {
        Vector3 targetPos = shipToFollow.transform.position;
        if (!CanMatchHeight(targetPos.y))
        {
            circleTarget(berth * 1.5f + 15);
            return;
        }
        if (!WithinBounds(targetPos))
        {
            Target();
            return;
        }
        targetPos -= transform.TransformDirection(favoredBroadsidePosition);
        CalculateErrors(targetPos);
        shipToManage.fThrust = 1;
        matchDestinationHeight();
        desiredRotationPoint = favoredBroadsideRotation * Vector3.Scale(targetPos - transform.position, flatMask).normalized;
        matchRotationMoving();
    }

    public void Circle()
    {
        circleTarget(berth * 1.5f + 15);
    }

    /// <summary>
    /// Strict bounds of a 1000 × 1000 square centred on the world origin in x and z. y is ignored.
    /// </summary>
    bool WithinBounds(Vector3 v)
    {
        return v.x < 500 && v.x > -500 && v.z < 500 && v.z > -500;
    }

    /// <summary>
    /// When set, FixedUpdate flies straight to this transform and skips weapons and tactics.
    /// </summary>
    [SerializeField] Transform trackTransform;

    RaycastHit rightHit;
    RaycastHit leftHit;
    [SerializeField] float obstacleLocation;
    float obstacleDodgePower = 7;
    /// <summary>
    /// DodgeWalls recasts its rays once every this many calls and reuses the old hits in between.
    /// </summary>
    uint dodgeRaycastTime = 30;
    uint dodgeTimer;
    /// <summary>
    /// Counts reverses in a row from ReverseIfStuck. It is capped at three before the ship gives up
    /// reversing.
    /// </summary>
    int attemptsAtReversing;
    Vector3 lastThinkLocation;

    /// <summary>
    /// Checks in order: a defeated non-turret ship flees or stops; a cell defender more than
    /// sqrt(400000) ≈ 632 units from its cell returns home; otherwise it picks a target or goes
    /// idle. With manualOverride set, the target changes but the tactic is kept.
    /// </summary>
    public void SetNewShipToFollow(GameObject ship)
    {
        if (shipToManage.HasAuthority())
        {
            if (combatRole != CombatRole.turret && defeated && CellManager.cellManager)
            {
                if (combatRole != CombatRole.cargoHauler)
                {
                    SetupFlee();
                }
                else
                {
                    tactic = Tactic.none;
                }
                return;
            }
            if (defendCell)
            {
                Vector3 distance = CellManager.cellManager.WorldPositionOfCell(cellToDefend) - transform.position;
                if (distance.sqrMagnitude > 400000)
                {
                    SetupReturnHome();
                    return;
                }
            }
            if (ship == null)
            {
                ship = FindTargetShip();
            }

            if (ship == null)
            {
                //reset ship to follow to null to prevent unecessary updates
                shipToFollow = null;
                tShip = null;
                timeUntilThink = 6;
                tactic = Tactic.none;
                return;
            }
            shipToFollow = ship;
            tShip = ship.GetComponent<shipManager>();
            if (!manualOverride)
            {
                if (ReverseIfStuck())
                {
                    return;
                }

                Vector3 distance = transform.position - shipToFollow.transform.position;
                float magnitude = distance.magnitude;

                switch (combatRole)
                {
                    case CombatRole.brawler:
                        // The target counts as visible if any one of six linecasts, to the centres
                        // of its box faces (± half size along its up, right and forward axes), is
                        // unobstructed.
                        bool lineOfSight = (!Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (tShip.sProps.size.y / 2f * Vector3.up), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (-tShip.sProps.size.y / 2f * Vector3.up), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (tShip.sProps.size.x / 2f * Vector3.right), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (-tShip.sProps.size.x / 2f * Vector3.right), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (tShip.sProps.size.z / 2f * Vector3.forward), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (-tShip.sProps.size.z / 2f * Vector3.forward), visibilityLayerMask));

                        // Distance plus 4 × the target's velocity along this ship's forward axis
                        // predicts the gap. Example: effectiveRange 280 gives a threshold of 210,
                        // and a distance of 200 with a velocity component of 5 gives 220, so the
                        // ship travels instead of passing.
                        if (magnitude + 4 * Vector3.Dot(tShip.rb.velocity, transform.forward) > effectiveRange * 0.75f || !lineOfSight)
                        {
                            SetupTravel();
                            return;
                        }
                        SetupPass();
                        break;
                    case CombatRole.sniper:
                        bool sniperLineOfSight = (!Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (tShip.sProps.size.y / 2f * Vector3.up), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (-tShip.sProps.size.y / 2f * Vector3.up), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (tShip.sProps.size.x / 2f * Vector3.right), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (-tShip.sProps.size.x / 2f * Vector3.right), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (tShip.sProps.size.z / 2f * Vector3.forward), visibilityLayerMask) ||
                        !Physics.Linecast(transform.position, tShip.transform.position + tShip.transform.rotation * (-tShip.sProps.size.z / 2f * Vector3.forward), visibilityLayerMask));

                        // Snipers back off when closer than half their range, close in when beyond
                        // full range or out of sight, and otherwise target from position if
                        // CanMatchHeight allows. Failing that, they retreat.
                        if (magnitude < effectiveRange / 2)
                        {
                            SetupRetreat();
                            return;
                        }
                        if (magnitude + 4 * Vector3.Dot(tShip.rb.velocity, transform.forward) > effectiveRange || !sniperLineOfSight)
                        {
                            SetupTravel();
                            return;
                        }
                        Vector3 destination = shipToFollow.transform.position;
                        if (CanMatchHeight(destination.y))
                        {
                            SetupTarget();
                            return;
                        }
                        SetupRetreat();
                        break;
                    case CombatRole.turret:
                        SetupTarget();
                        break;
                    default:
                        return;
                    case CombatRole.cargoHauler:
                        return;
                };
            }
        }
    }

    /// <summary>
    /// Scores each ship as minus its distance, plus a brawler bonus of up to 200, minus 1000 when
    /// pressureless or grounded, plus 800 for shipToAttack. The highest score wins. Fortresses,
    /// ships beyond maxAggroRange, itself, same-team, team -1 and unverified ships are skipped.
    /// Returns null when none is left.
    /// </summary>
    private GameObject FindTargetShip()
    {
        GameObject result = null;
        //a list of potential ship targets
        float[] inteligence = new float[GMData.GMDataScript.allAirships.Count];
        int i = 0;
        //keeps track of the best target
        float mostInteligent = float.NegativeInfinity;
        //consider every airship in the scene

        foreach (shipManager sm in GMData.GMDataScript.allAirships)
        {
            if (sm.playerFortress)
            {
                // The index into the score array must advance on every skip to stay aligned with
                // allAirships.
                i++;
                continue;
            }
            shipProps shipp = sm.sProps;
            inteligence[i] = 0;
            //prefer closer ships
            inteligence[i] -= (sm.transform.position - transform.position).magnitude;
            //ignore ships beyond aggro range
            if (inteligence[i] < -maxAggroRange)
            {
                i++;
                continue;
            }
            //brawlers prefer heavily armored targets that can shoot back
            if (combatRole == CombatRole.brawler)
            {
                //brawlers will be more aggressive
                inteligence[i] += Mathf.Clamp((sm.sProps.engineCount + sm.capacitorCount) * (shipp.turrets.Count + shipp.fixedCannons.Count) * 50, 0, 200);
            }
            //derelict or grounded ships are avoided
            inteligence[i] += (((sm.shipState & shipManager.disabledStatus.pressureless) > 0) || ((sm.shipState & shipManager.disabledStatus.grounded) > 0)) ? -1000 : 0;
            if (sm == shipToAttack)
            {
                inteligence[i] += 800;
            }


            if (sm.transform == transform.root || sm.team == shipToManage.team || sm.team == -1 || !VerifyTarget(sm))
            {
                i++;
                continue;
            }
            if (inteligence[i] > mostInteligent)
            {
                mostInteligent = inteligence[i];
                result = sm.gameObject;
            }
            i++;

        }
        return result;
    }

    private bool ReverseIfStuck()
    {
        // Counts as stuck when the tactic wants movement but the ship moved less than 1 unit since
        // the last rethink. It reverses up to three rethinks in a row. The fourth call resets the
        // count and records the position.
        if (TryingToMove() && (lastThinkLocation - transform.position).sqrMagnitude < 1 && attemptsAtReversing < 3)
        {
            attemptsAtReversing++;
            SetupReverse();
            return true;
        }
        attemptsAtReversing = 0;
        lastThinkLocation = transform.position;
        return false;
    }


    public bool TryingToMove()
    {
        return tactic != Tactic.none && tactic != Tactic.target;
    }

    public void FindPathToShip()
    {
        if (!waitingForPath)
        {
            waitingForPath = true;
            startPos = transform.position;
            endPos = shipToFollow.transform.position;
            if (shipToManage.waterCraft)
            {
                endPos.y = startPos.y;
            }
            NavNetManager.navNetManager.AddToQueue(this);
        }
    }

    /// <summary>
    /// The path starts 1.5 × berth ahead of the hull, horizontally toward p. Returns false without
    /// queuing when a request is already pending.
    /// </summary>
    public bool FindPathToPoint(Vector3 p)
    {
        if (!waitingForPath)
        {
            waitingForPath = true;
            startPos = transform.position + 1.5f * berth * Vector3.Scale(p - transform.position, flatMask).normalized;
            endPos = p;
            if (shipToManage.waterCraft)
            {
                endPos.y = startPos.y;
            }
            NavNetManager.navNetManager.AddToQueue(this);
            return true;
        }
        return false;
    }





    /// <summary>
    /// Steps to the next waypoint toward index 0. While the waypoint two further on can be reached
    /// by a clear linecast on layer 1, it recurses to skip ahead. Example: queuePos 5 drops to 4,
    /// and a clear line to index 2 recurses to 3. The step start point is recorded for line
    /// following.
    /// </summary>
    public void CycleQueue()
    {
        //cycle the queue

        queuePos--;

        if (queuePos < 0)
        {
            queuePos = 0;
        }
        //if this path is okay to cut, cut it
        if (queuePos > 1 && !Physics.Linecast(transform.position, positionQueue[queuePos - 2], 1))
        {
            CycleQueue();
            return;
        }
        stepStartPoint = transform.position;
        if (queuePos >= 0 && queuePos < positionQueue.Length)
        {
            subDest = positionQueue[queuePos];
        }

    }
    /// <summary>
    /// Projects point onto the infinite line through lineStart and lineEnd. Example: start (0,0,0),
    /// end (10,0,0) and point (3,0,4) give (3,0,0). lineStart and lineEnd must differ, or the
    /// division is by zero.
    /// </summary>
    Vector3 pointOnLine(Vector3 lineStart, Vector3 lineEnd, Vector3 point)
    {

        Vector3 fromLStoPoint = point - lineStart;
        Vector3 fromLStoLE = lineEnd - lineStart;

        return lineStart + (Vector3.Dot(fromLStoPoint, fromLStoLE) / Vector3.Dot(fromLStoLE, fromLStoLE)) * fromLStoLE;
    }

    /// <summary>
    /// Looks for colliders tagged "terrain" on layer 1 inside an axis-aligned cube with an edge of
    /// berth.
    /// </summary>
    bool checkForTerrain()
    {
        foreach (Collider c in Physics.OverlapBox(transform.position, berth * Vector3.one / 2, Quaternion.identity, layerMask: 1))
        {
            if (c.tag == "terrain")
            {
                return true;
            }
        }
        return false;
    }

    void Idle()
    {
        shipToManage.fThrust = 0;
        shipToManage.vTurn = 0;
        shipToManage.uLift = 0;
    }

    /// <summary>
    /// reverse is -1 when posErrorVelocity lies closer to forward than to backward, and it sets the
    /// sign of the thrust. Thrust is horizontal speed times thrustKD, clamped to ±0.5, and yaw rate
    /// is damped. An extra force of 5% of speed times mass pushes against forward.
    /// </summary>
    void Brake()
    {
        int reverse = 1;
        if ((posErrorVelocity - transform.forward).sqrMagnitude < (posErrorVelocity + transform.forward).sqrMagnitude)
        {
            reverse = -1;
        }
        shipToManage.fThrust = Mathf.Clamp(-reverse * new Vector3(rb.velocity.x, 0, rb.velocity.z).magnitude * thrustKD, -0.5f, 0.5f);
        shipToManage.vTurn = Mathf.Clamp(-rb.angularVelocity.y * turnDGain, -1, 1);
        rb.AddForce(-transform.forward * rb.velocity.magnitude * rb.mass * 0.05f);
    }
    //base method used for moving to a position
    void moveToPoint(Vector3 dPos)
    {
        // Heading tolerance grows from 20° on top of the destination to 45° at 30 units or more.
        // At 15 units it is 32.5°. Outside it, ships that can point-turn stop, and the rest keep
        // full throttle to turn while moving.
        if (Mathf.Abs(angleError) < 20 + 25 * Mathf.Clamp01(flatError.magnitude / 30))
        {

            matchDestinationXZ(dPos);
        }
        else
        {
            if (sProps.canPointTurn)
            {
                shipToManage.fThrust = 0;
            }
            else
            {
                shipToManage.fThrust = 1;
            }
        }
        // With almost no thrust and more than sqrt(2) units to go, the ship pivots toward the
        // destination. With no thrust and closer than that, it is nudged by cheat and turned to
        // desiredRotationPoint. While thrusting, the rudders steer.
        if (Mathf.Abs(shipToManage.fThrust) < 0.01f && flatError.sqrMagnitude > 2)
        {
            lookAtDestination(dPos);
        }
        else if (Mathf.Abs(shipToManage.fThrust) < 0.01f)
        {
            cheat();
            matchRotation();
        }
        else
        {
            steerWithRudders();
        }
        matchDestinationHeight();
    }

    //base method used to calculate the errors (useful for making code more concise)
    bool lastPosUnset = true;
    Vector3 lastPosError = Vector3.zero;

    void CalculateErrors(Vector3 dPos)
    {
        lastPosError = posError;

        // Destination height is kept between seaLevel - 3 and 1000 before the ZDodge offset is
        // added.
        dPos.y = Mathf.Clamp(dPos.y, seaLevel - 3, 1000);
        posError = dPos + Vector3.up * ZDodge() - transform.position;
        if (lastPosUnset)
        {
            lastPosError = posError;
            lastPosUnset = false;
        }
        posErrorVelocity = posError - lastPosError;
        flatError = new Vector3(posError.x, 0, posError.z);
        lastAngleError = angleError;
        angleError = Vector3.SignedAngle(flatForward, flatError, Vector3.up);
        flatForward = new Vector3(transform.forward.x, 0, transform.forward.z);
    }
    /// <summary>
    /// Sums a rudder push for each nearby ship other than the followed one, measured in local
    /// space. Example: combined berth 40 and another ship at local x = 10 give (60 - 10)/40/1.5 ≈
    /// 0.83, times turnAwayGain. The sign follows the side the other ship is on.
    /// </summary>
    float TurnAway()
    {
        float TurnPExtra = 0;
        float error = 0;
        foreach (shipManager sm in GMData.GMDataScript.allAirships)
        {
            if (sm && sm != shipToManage && sm.gameObject != shipToFollow)
            {
                shipProps op = sm.sProps;
                Vector3 relativeLocation = transform.InverseTransformPoint(sm.transform.position);
                if (relativeLocation.magnitude < shipToManage.sProps.berth + op.berth)
                {
                    error = ((shipToManage.sProps.berth + op.berth) * Mathf.Sign(relativeLocation.x) * 1.5f - relativeLocation.x) / (shipToManage.sProps.berth + op.berth) / 1.5f;
                    error *= turnAwayGain;
                }
                else
                {
                    error = 0;
                }
                TurnPExtra += error;
            }
        }
        return TurnPExtra;
    }

    [SerializeField] float turnAwayGain;
    /// <summary>
    /// The vertical counterpart of TurnAway. It triggers within twice this ship's berth, includes
    /// the followed ship, and pushes lift away from each close ship's height.
    /// </summary>
    float AscendAway()
    {
        float LiftPExtra = 0;
        float error = 0;
        foreach (shipManager sm in GMData.GMDataScript.allAirships)
        {
            if (sm && sm != shipToManage)
            {
                shipProps op = sm.sProps;
                float verticalDistance = sm.transform.position.y - transform.position.y;
                if ((transform.position - sm.transform.position).magnitude < shipToManage.sProps.berth * 2)
                {
                    error = ((shipToManage.sProps.berth + op.berth) * Mathf.Sign(verticalDistance) * 1.5f - verticalDistance) / (shipToManage.sProps.berth + op.berth) / 1.5f;
                    error *= turnAwayGain;
                }
                else
                {
                    error = 0;
                }
                LiftPExtra += error;
            }
        }
        return LiftPExtra;
    }

    /// <summary>
    /// With no waypoints left, it runs a PD on angleError plus ship and wall avoidance. Otherwise
    /// it aims at a point 25 units ahead of its projection on the line from stepStartPoint to the
    /// current waypoint. The local variables shadow the fields.
    /// </summary>
    void steerWithRudders()
    {
        if (queuePos <= 0)
        {
            float tempTurnP = angleError * rTurnPGain;
            shipToManage.vTurn = Mathf.Clamp(tempTurnP - rTurnDGain * (lastAngleError - angleError) + TurnAway() + DodgeWalls(), -1f, 1f);
        }
        else
        {
            Vector3 atLine = pointOnLine(stepStartPoint, positionQueue[queuePos], transform.position);
            pointDownHeading = atLine + (positionQueue[queuePos] - stepStartPoint).normalized * 25;
            Vector3 posError = pointDownHeading - transform.position;
            posError = new Vector3(posError.x, 0, posError.z);
            // The angle is measured from the target direction to forward, the opposite order to
            // angleError, so the gain is negated.
            float flatForward = Vector3.SignedAngle(posError, new Vector3(transform.forward.x, 0, transform.forward.z), Vector3.up);
            flatForward *= -rTurnPGain;
            shipToManage.vTurn = Mathf.Clamp(flatForward - rTurnDGain * (lastAngleError - angleError) + DodgeWalls(), -1f, 1f);
        }
    }

    private float ZDodge()
    {
        // Offsets destinations by the ship's height, away from the followed ship's height, within
        // the bounds set by PickCombatRole. It applies only for zDodge ships that are not
        // travelling.
        if (zDodge && tactic != Tactic.travel && shipToFollow)
        {
            float heightOffset = transform.position.y - shipToFollow.transform.position.y;
            return Mathf.Clamp(sProps.height * Mathf.Sign(heightOffset), zDodgeBottom, zDodgeTop);
        }
        return 0;
    }

    /// <summary>
    /// Returns an upward lift term, not a height. Over land more than 5 above sea level, it pushes
    /// with gain 20 when the hull is below terrain + incline + buffer; otherwise it pushes with
    /// gain 50 near sea level. Both cases push down within the buffer of the ceiling. Example:
    /// size.y 10 at y 32 over sea gives (10 - 5 - 2) × 50 = 150.
    /// </summary>
    private float Hover()
    {
        Vector3 height = transform.position;
        float buffer = shipToManage.sProps.size.y / 2 + 5;
        if (terrainElevation - 5 > seaLevel)
        {
            if (terrainElevation > seaLevel)
            {
                return Mathf.Clamp((terrainElevation + terrainIncline - (height.y - buffer)) * 20, 0, 10000) + Mathf.Clamp(((cielingHeight - buffer) - height.y) * 20, -10000, 0);
            }
        }
        return Mathf.Clamp((buffer - 5 - (height.y - seaLevel)) * 50, 0, 10000) + Mathf.Clamp(((cielingHeight - buffer) - height.y) * 20, -10000, 0);
    }

    private bool CanMatchHeight(float h)
    {
        // Compares the height h directly with the lift term Hover returns.
        return h > Hover();
    }

    private void circleTarget(float radius)
    {
        Vector3 circleCenter = transform.position - shipToFollow.transform.position;
        // The ship's offset from the target, flattened and resized to berth, with the ship's
        // height difference kept.
        circleCenter = Vector3.Scale(circleCenter, flatMask).normalized * berth + Vector3.Scale(circleCenter, Vector3.up);
        flatPerp = new Vector3(0 - circleCenter.z, 0, circleCenter.x);
        Vector3 properLead = Vector3.Project(transform.forward, flatPerp).normalized * lead;

        int side = 1;
        // Orbits in the direction the ship is already heading along the tangent, then aims at the
        // radius vector turned 60° around the target that way.
        if (Vector3.Angle(properLead, flatPerp) < 90)
        {
            side *= -1;
        }
        Quaternion r = Quaternion.AngleAxis(60 * side, Vector3.up);
        flatPerp = r * circleCenter;
        flatPerp.Scale(flatMask);
        CalculateErrors(shipToFollow.transform.position + flatPerp);
        moveToPoint(shipToFollow.transform.position + flatPerp);
    }

    private bool checkForObstacles(Vector3 offset)
    {
        // Tests a ship-sized box placed 1.5 × (offset × size) away in local space, ignoring
        // triggers.
        return Physics.CheckBox(transform.position + 1.5f * transform.TransformDirection(Vector3.Scale(offset, sProps.size)), sProps.size / 2, transform.rotation, layerMask: 1 + 256, queryTriggerInteraction: QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// PD turn toward dPos using the propeller-turn gains. The unsigned angle gets its sign from
    /// which side, ±right, lies closer to the goal.
    /// </summary>
    void lookAtDestination(Vector3 dPos)
    {
        int sign = 1;
        Vector3 controller = transform.position + (dPos - transform.position).normalized;
        Vector3 error = controller - transform.position;
        angleError2 = Vector3.Angle(flatForward, new Vector3(error.x, 0, error.z));
        if ((controller - (transform.position + transform.right)).sqrMagnitude > (controller - (transform.position - transform.right)).sqrMagnitude)
        {
            sign = -1;
        }
        angleError2 *= sign;
        turnModP = angleError2 * turnPGain;
        turnModV = turnDGain * (lastAngleError2 - angleError2);
        lastAngleError2 = angleError2;
        shipToManage.vTurn = Mathf.Clamp(turnModP - turnModV, -1f, 1f);
    }

    /// <summary>
    /// Same PD as lookAtDestination, but toward desiredRotationPoint.
    /// </summary>
    void matchRotation()
    {
        int sign = 1;
        Vector3 controller = transform.position + desiredRotationPoint;
        Vector3 error = controller - transform.position;
        angleError2 = Vector3.Angle(new Vector3(error.x, 0, error.z), flatForward);
        if ((controller - (transform.position + transform.right)).sqrMagnitude > (controller - (transform.position - transform.right)).sqrMagnitude)
        {
            sign = -1;
        }
        angleError2 *= sign;
        turnModP = angleError2 * turnPGain;
        turnModV = turnDGain * (lastAngleError2 - angleError2);
        lastAngleError2 = angleError2;
        shipToManage.vTurn = Mathf.Clamp(turnModP - turnModV, -1f, 1f);
    }

    /// <summary>
    /// Uses the rudder gains instead of the turn gains and adds ship and wall avoidance, for
    /// turning while under thrust.
    /// </summary>
    void matchRotationMoving()
    {
        int sign = 1;
        Vector3 controller = transform.position + desiredRotationPoint;
        angleError2 = Vector3.Angle(new Vector3(desiredRotationPoint.x, 0, desiredRotationPoint.z), flatForward);
        if ((controller - (transform.position + transform.right)).sqrMagnitude > (controller - (transform.position - transform.right)).sqrMagnitude)
        {
            sign = -1;
        }
        angleError2 *= sign;
        turnModP = angleError2 * rTurnPGain;
        turnModV = rTurnDGain * (lastAngleError2 - angleError2);
        lastAngleError2 = angleError2;
        shipToManage.vTurn = Mathf.Clamp(turnModP - turnModV + TurnAway() + DodgeWalls(), -1f, 1f);
    }

    /// <summary>
    /// Thrust is the flat distance times thrustKP, negative when the destination is behind, minus a
    /// damping term from the flat posErrorVelocity whose sign follows the same forward test as
    /// Brake. The result is clamped to ±1.
    /// </summary>
    void matchDestinationXZ(Vector3 dPos)
    {
        float error = flatError.magnitude;
        int magnitudeVSign = 1;
        if ((dPos - (transform.position + transform.forward)).sqrMagnitude > (dPos - (transform.position - transform.forward)).sqrMagnitude)
        {
            magnitudeVSign = -1;
        }
        int reverse = 1;
        if ((posErrorVelocity - transform.forward).sqrMagnitude < (posErrorVelocity + transform.forward).sqrMagnitude)
        {
            reverse = -1;
        }
        shipToManage.fThrust = Mathf.Clamp(magnitudeVSign * error * thrustKP - reverse * new Vector3(posErrorVelocity.x, 0, posErrorVelocity.z).magnitude * thrustKD, -1, 1);
    }
    /// <summary>
    /// PD on the height error plus Hover and AscendAway, clamped to ±1. A large Hover term
    /// saturates lift regardless of the error.
    /// </summary>
    void matchDestinationHeight()
    {
        shipToManage.uLift = Mathf.Clamp(posError.y * liftKP - posErrorVelocity.y * liftKD + Hover() + AscendAway(), -1, 1);
    }

    /// <summary>
    /// Every 30th call, casts rays 45° left and right of the throttle-scaled heading out to berth +
    /// 50 and treats a miss as full length. Example: berth 20 gives 70; a right hit at 30 with a
    /// left miss gives -40 × 7 = -280, which saturates vTurn to -1.
    /// </summary>
    private float DodgeWalls()
    {
        float normalReadDistance = shipToManage.sProps.berth + 50;
        if ((dodgeTimer % dodgeRaycastTime) == 0)
        {
            if (!Physics.Raycast(transform.position, rightTurn * transform.forward * shipToManage.fThrust, out rightHit, normalReadDistance, 1))
            {
                rightHit.distance = normalReadDistance;
            }
            if (!Physics.Raycast(transform.position, leftTurn * transform.forward * shipToManage.fThrust, out leftHit, normalReadDistance, 1))
            {
                leftHit.distance = normalReadDistance;
            }
        }
        obstacleLocation = rightHit.distance - leftHit.distance;
        dodgeTimer++;
        return obstacleDodgePower * obstacleLocation;
    }

    Quaternion rightTurn = Quaternion.Euler(0, 45, 0);
    Quaternion leftTurn = Quaternion.Euler(0, -45, 0);

    /// <summary>
    /// Draws the current path segment in green, the line to the orbit point in blue and the
    /// line-following look-ahead in red.
    /// </summary>
    void lookAtDestinationDebug()
    {
        if (positionQueue != null && queuePos < positionQueue.Length)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawLine(stepStartPoint, positionQueue[queuePos]);
        }


        if (shipToFollow != null)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawLine(transform.position, shipToFollow.transform.position + flatPerp);
        }

        Gizmos.color = Color.red;
        Gizmos.DrawLine(transform.position, pointDownHeading);
    }
    /// <summary>
    /// Pushes straight toward the flat error. Scaling by mass gives the same acceleration for any
    /// ship weight.
    /// </summary>
    void cheat()
    {
        rb.AddForce(flatError * rb.mass * cheatKP);
    }
    private void OnDrawGizmos()
    {
        lookAtDestinationDebug();
    }

    /// <summary>
    /// Does nothing for a null ship or one without an AI brain. A defender more than about 632
    /// units from its cell heads home at its next rethink.
    /// </summary>
    public static void AIDefendCell(shipManager sm, Vector2Int cd)
    {
        if (!sm)
        {
            return;
        }
        if (!sm.aiBrain)
        {
            return;
        }
        sm.aiBrain.defendCell = true;
        sm.aiBrain.cellToDefend = cd;
    }

    public bool defendCell;
    public Vector2Int cellToDefend;

    public shipManager shipToAttack;

    /// <summary>
    /// Clears references and, if a path request is still pending, removes this pilot from the
    /// NavNetManager queue.
    /// </summary>
    void OnDestroy()
    {
        shipToManage = null;
        sProps = null;
        rb = null;
        _shipToFollow = null;
        weaponGroupDatas = null;
        destinationTran = null;
        shipToAttack = null;
        hitData = default(RaycastHit);
        if (waitingForPath)
        {
            if (NavNetManager.navNetManager)
            {
                NavNetManager.navNetManager.RemoveFromQueue(this);
            }
        }
    }
}
